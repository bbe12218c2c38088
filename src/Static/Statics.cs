/*
 * Holds the static tables behind cross-promotion and keeps them in PlayerPrefs between runs. Parse
 * decodes each table present in an answer into rows, keyed by id for the dictionary tables, and
 * with save set writes each versioned table's JSON and its version under prefs keys of their own.
 * GetLocalSavedVersions reads those keys back into a JSONClass, passes it to the same Parse
 * without saving, and returns the versions as text. A table absent from an answer keeps its
 * earlier contents.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using CrossPromotion.SimpleJSON;

namespace CrossPromotion.Static
{
	public class Statics
	{
		private const string KEY_PREFIX = "XPromoStatic_";
		private const string KEY_VERSION = "_version";
		private const string KEY_STATIC_VERSIONS = "static_versions";
		/// <summary>
		/// Only these table names are read back by GetLocalSavedVersions, in this order; a table
		/// saved under any other name is never loaded.
		/// </summary>
		private static readonly string[] TABLES = { "app", "xpromo", "app_frequency", "banner", "ui_text", "xpromo_order", "special_offer" };

		public Dictionary<int, App> app = new Dictionary<int, App>();
		public Dictionary<int, Xpromo> xpromo = new Dictionary<int, Xpromo>();
		public Dictionary<int, AppFrequency> app_frequency = new Dictionary<int, AppFrequency>();
		public Dictionary<int, Banner> banner = new Dictionary<int, Banner>();
		public Dictionary<string, UiText> ui_text = new Dictionary<string, UiText>();
		public List<XpromoOrder> xpromo_order = new List<XpromoOrder>();
		public List<SpecialOffer> special_offer = new List<SpecialOffer>();

		/// <summary>
		/// Replaces each table that data holds. With save set, the tables named in data's static_versions are kept
		/// in PlayerPrefs with their versions.
		/// </summary>
		public void Parse(JSONClass data, bool save)
		{
			if (data == null)
				return;

			// ToDictionary throws when two rows share an id, and the exception leaves the tables
			// from here on unchanged.
			if (data.ContainsKey("app")) app = Rows<App>(data, "app").ToDictionary(row => row.id);
			if (data.ContainsKey("xpromo")) xpromo = Rows<Xpromo>(data, "xpromo").ToDictionary(row => row.id);
			if (data.ContainsKey("app_frequency")) app_frequency = Rows<AppFrequency>(data, "app_frequency").ToDictionary(row => row.id);
			if (data.ContainsKey("banner")) banner = Rows<Banner>(data, "banner").ToDictionary(row => row.id);
			if (data.ContainsKey("ui_text")) ui_text = Rows<UiText>(data, "ui_text").ToDictionary(row => row.id);
			// The two list tables keep the rows in the order the answer gives them.
			if (data.ContainsKey("xpromo_order")) xpromo_order = Rows<XpromoOrder>(data, "xpromo_order");
			if (data.ContainsKey("special_offer")) special_offer = Rows<SpecialOffer>(data, "special_offer");

			if (!save || !data.ContainsKey(KEY_STATIC_VERSIONS))
				return;

			JSONClass versions = data[KEY_STATIC_VERSIONS].AsObject;
			foreach (string table in versions.Keys)
			{
				// The table is stored as its JSON text; because every leaf is written as a quoted
				// string and read back as text, the stored rows decode the same way as the
				// original ones.
				PlayerPrefs.SetString(KEY_PREFIX + table, data[table].ToString());
				PlayerPrefs.SetString(KEY_PREFIX + table + KEY_VERSION, versions[table].Value);
			}
			PlayerPrefs.Save();
		}

		/// <summary>
		/// Loads the tables kept by an earlier run and returns their versions as "table:version,...", "" when none is kept.
		/// </summary>
		public string GetLocalSavedVersions()
		{
			JSONClass saved = new JSONClass();
			List<string> versions = new List<string>();
			foreach (string table in TABLES)
			{
				// PlayerPrefs.GetString gives an empty string for a missing key, so a table that
				// was never saved is skipped.
				string version = PlayerPrefs.GetString(KEY_PREFIX + table + KEY_VERSION);
				if (Util.IsNullOrEmpty(version))
					continue;

				saved.Add(table, JSON.Parse(PlayerPrefs.GetString(KEY_PREFIX + table)));
				// With app saved at version 3 and banner at version 7, versions becomes
				// "app:3,banner:7", listed in TABLES order.
				versions.Add(table + ":" + version);
			}
			// save is false so that the data just read from PlayerPrefs is not written back.
			Parse(saved, false);
			return string.Join(",", versions);
		}

		private static List<T> Rows<T>(JSONClass data, string table) where T : new()
		{
			List<T> list = new List<T>();
			JSONNode rows = data[table];
			// A leaf has Count 0, so a table given as a non-array gives an empty list instead of
			// failing.
			for (int i = 0; i < rows.Count; ++i)
			{
				T row = new T();
				Util.DecodeTo<T>(rows[i].AsObject, ref row);
				list.Add(row);
			}
			return list;
		}
	}
}
