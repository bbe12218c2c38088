/*
 * GetImage hands out a texture for a URL from the shared pool first, then from a fresh cache file,
 * and otherwise downloads it, adding callbacks to a download already under way for the same URL.
 * Co_Download delivers to every waiting callback, writing the bytes to the disk cache and pooling
 * the texture on the first delivery so the others take it from the pool. The pool counts one use
 * per delivery, ReturnToPool removes one, and the texture is destroyed when the count reaches
 * zero. Init sets the cache location, freshness and limits; until it is called the limits are
 * int.MaxValue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace CrossPromotion
{
	/// <summary>
	/// Loads textures by URL. A loaded texture is shared by every user of its URL and freed when the last use is
	/// given back with ReturnToPool. With useCache a download is also kept on disk for a while.
	/// </summary>
	public class UrlImageLoader : MonoBehaviour
	{
		public delegate void Callback(string url, Texture2D tex);

		private class PoolEntry
		{
			public Texture2D texture;
			public int useCount;
		}

		private static UrlImageLoader _it;
		/// <summary>
		/// The loader is created on first access, on an object of its own that survives scene
		/// loads.
		/// </summary>
		public static UrlImageLoader it
		{
			get
			{
				if (_it == null)
				{
					_it = new GameObject("UrlImageLoader").AddComponent<UrlImageLoader>();
					DontDestroyOnLoad(_it.gameObject);
				}
				return _it;
			}
		}

		private Dictionary<string, PoolEntry> _pool = new Dictionary<string, PoolEntry>();
		private Dictionary<string, Callback> _downloading = new Dictionary<string, Callback>();
		private string _cacheDirectory;
		private string _cacheFilePrefix = "";
		private string _cacheFileExtension = ".png";
		private double _cacheExpireMilliseconds;
		private int _maxPoolCount = int.MaxValue;
		private int _maxCacheFileCount = int.MaxValue;

		/// <summary>
		/// Where the disk cache lives and how its files are named (null: the defaults), how long a cached file stays
		/// fresh, how many textures the pool shares at once and how many files the disk cache keeps.
		/// </summary>
		public void Init(string cacheDirectory, string cacheFilePrefix, string cacheFileExtension, double cacheExpireMilliseconds, int maxPoolCount, int maxCacheFileCount)
		{
			// A null directory means a UrlImageLoader folder inside
			// Application.temporaryCachePath.
			_cacheDirectory = cacheDirectory ?? Path.Combine(Application.temporaryCachePath, "UrlImageLoader");
			_cacheFilePrefix = cacheFilePrefix ?? _cacheFilePrefix;
			_cacheFileExtension = cacheFileExtension ?? _cacheFileExtension;
			_cacheExpireMilliseconds = cacheExpireMilliseconds;
			_maxPoolCount = maxPoolCount;
			_maxCacheFileCount = maxCacheFileCount;
		}

		public void GetImage(string url, Callback callback, bool useCache)
		{
			if (TakeFromPool(url, callback))
				return;

			if (useCache)
			{
				string file = CacheFile(url);
				// The file is used only while younger than the expiry: with 60000 ms, a file
				// written 90 seconds ago is downloaded again.
				if (File.Exists(file) && (DateTime.UtcNow - File.GetLastWriteTimeUtc(file)).TotalMilliseconds < _cacheExpireMilliseconds)
				{
					Texture2D cached = new Texture2D(2, 2);
					// A cache file that does not load as an image falls through to a download.
					if (cached.LoadImage(File.ReadAllBytes(file)))
					{
						Give(url, cached, callback);
						return;
					}
				}
			}

			if (_downloading.ContainsKey(url))
			{
				// A second request for a URL already downloading is added to the waiting
				// callbacks, so only one download runs.
				_downloading[url] += callback;
				return;
			}
			_downloading.Add(url, callback);
			StartCoroutine(Co_Download(url, useCache));
		}

		public void ReturnToPool(string url)
		{
			PoolEntry entry;
			if (url == null || !_pool.TryGetValue(url, out entry))
				return;

			if (--entry.useCount > 0)
				return;

			_pool.Remove(url);
			Destroy(entry.texture);
		}

		private IEnumerator Co_Download(string url, bool useCache)
		{
			WWW www = new WWW(url);
			yield return www;
			// The callbacks are taken and removed before delivery, so a GetImage for this URL made
			// after this point starts a new download or uses the pool, and does not join this one.
			Callback callbacks = _downloading[url];
			_downloading.Remove(url);

			Texture2D tex = new Texture2D(2, 2);
			if (www.error != null || !tex.LoadImage(www.bytes))
			{
				Debug.LogError("[UrlImageLoader] " + url + ": " + (www.error ?? "not an image"));
				// On failure every waiting callback gets a null texture and nothing is pooled.
				callbacks(url, null);
				yield break;
			}

			if (useCache)
				WriteCache(url, www.bytes);

			// With three waiting callbacks, the first goes through Give and pools the texture with
			// a count of 1, and the other two take it from the pool, leaving the count at 3; three
			// ReturnToPool calls then destroy it.
			foreach (Callback callback in callbacks.GetInvocationList())
				if (!TakeFromPool(url, callback))
					Give(url, tex, callback);
		}

		private bool TakeFromPool(string url, Callback callback)
		{
			PoolEntry entry;
			if (!_pool.TryGetValue(url, out entry))
				return false;

			entry.useCount++;
			callback(url, entry.texture);
			return true;
		}

		private void Give(string url, Texture2D tex, Callback callback)
		{
			// When the pool is full the texture is still delivered but gets no entry, so
			// ReturnToPool ignores that URL.
			if (_pool.Count < _maxPoolCount)
				_pool.Add(url, new PoolEntry() { texture = tex, useCount = 1 });
			callback(url, tex);
		}

		private string CacheFile(string url)
		{
			// The file name comes from the SHA-1 hash of the URL as 40 hex digits, so any URL
			// gives a fixed-length name.
			string hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(url)));
			return Path.Combine(_cacheDirectory, _cacheFilePrefix + hash + _cacheFileExtension);
		}

		private void WriteCache(string url, byte[] bytes)
		{
			Directory.CreateDirectory(_cacheDirectory);
			File.WriteAllBytes(CacheFile(url), bytes);

			FileInfo[] files = new DirectoryInfo(_cacheDirectory).GetFiles(_cacheFilePrefix + "*" + _cacheFileExtension);
			// Deletes the oldest files beyond the limit: with 12 files and a limit of 10 the two
			// oldest go; when the count is at or under the limit, Take gets zero or less and
			// deletes none.
			foreach (FileInfo old in files.OrderBy(file => file.LastWriteTimeUtc).Take(files.Length - _maxCacheFileCount))
				old.Delete();
		}
	}
}
