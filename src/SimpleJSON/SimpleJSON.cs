/*
 * Reads and writes a small JSON subset. Parse walks the text with one shared position: ParseValue
 * picks an object, array or leaf by the first character and recurses, ReadEnd takes an optional
 * comma before looking for the closing bracket, and ParseWord takes unquoted text up to a
 * delimiter or whitespace. Every leaf, quoted or not, becomes JSONData holding a string, and the
 * As properties convert that string only when read. JSONClass keeps keys in insertion order, and
 * every leaf is written back as a quoted string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Web;

namespace CrossPromotion.SimpleJSON
{
	public static class JSON
	{
		public static JSONNode Parse(string aJSON)
		{
			return JSONNode.Parse(aJSON);
		}
	}

	public class JSONNode
	{
		/// <summary>
		/// A leaf answers every key and index with null and reports Count 0, so code can probe any
		/// node without checking its kind first.
		/// </summary>
		public virtual JSONNode this[string aKey] { get { return null; } }
		public virtual JSONNode this[int aIndex] { get { return null; } }
		public virtual string Value { get { return string.Empty; } }
		public virtual int Count { get { return 0; } }

		public virtual bool ContainsKey(string aKey)
		{
			return false;
		}

		public float AsFloat { get { return Util.FloatValue(Value); } }

		public double AsDouble
		{
			get
			{
				double result;
				// Parsed with the invariant culture: "1.5" gives 1.5, while "1,5" or "abc" give 0
				// because parsing fails.
				return double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : 0;
			}
		}

		/// <summary>
		/// Null when the node is an array or a leaf.
		/// </summary>
		public JSONClass AsObject { get { return this as JSONClass; } }

		public static implicit operator JSONNode(string aValue)
		{
			return new JSONData(aValue);
		}

		public static implicit operator string(JSONNode aNode)
		{
			return aNode == null ? null : aNode.Value;
		}

		/// <summary>
		/// Null for empty text. A bare word (a number, true, an id written without quotes) is read as its text.
		/// </summary>
		public static JSONNode Parse(string aJSON)
		{
			if (string.IsNullOrEmpty(aJSON))
				return null;

			int pos = 0;
			return ParseValue(aJSON, ref pos);
		}

		private static JSONNode ParseValue(string text, ref int pos)
		{
			SkipSpace(text, ref pos);
			if (pos >= text.Length)
				throw new FormatException("JSON ends early");

			char c = text[pos];
			if (c == '{')
			{
				JSONClass obj = new JSONClass();
				pos++;
				while (!ReadEnd(text, ref pos, '}'))
				{
					SkipSpace(text, ref pos);
					// Keys may be unquoted: in {a:1} the word a is read up to the colon and
					// becomes the key "a".
					string key = text[pos] == '"' ? ParseString(text, ref pos) : ParseWord(text, ref pos);
					SkipSpace(text, ref pos);
					if (pos >= text.Length || text[pos++] != ':')
						throw new FormatException("':' expected at " + pos);
					// A repeated key keeps the later value: {"a":1,"a":2} leaves a as "2".
					obj.Add(key, ParseValue(text, ref pos));
				}
				return obj;
			}
			if (c == '[')
			{
				JSONArray array = new JSONArray();
				pos++;
				while (!ReadEnd(text, ref pos, ']'))
					array.Add(ParseValue(text, ref pos));
				return array;
			}
			// Every other value is kept as text: true becomes "true" and null becomes the
			// four-letter text "null", not a null node.
			return new JSONData(c == '"' ? ParseString(text, ref pos) : ParseWord(text, ref pos));
		}

		/// <summary>
		/// Consumes at most one comma and then checks for the closing bracket, so commas are
		/// optional: [1,] yields one element and [1 2] yields two.
		/// </summary>
		private static bool ReadEnd(string text, ref int pos, char end)
		{
			SkipSpace(text, ref pos);
			if (pos < text.Length && text[pos] == ',')
			{
				pos++;
				SkipSpace(text, ref pos);
			}
			// Text that stops before the closing bracket, as in [1,2, throws here.
			if (pos >= text.Length)
				throw new FormatException("'" + end + "' expected");
			if (text[pos] != end)
				return false;
			pos++;
			return true;
		}

		private static void SkipSpace(string text, ref int pos)
		{
			while (pos < text.Length && char.IsWhiteSpace(text[pos]))
				pos++;
		}

		private static string ParseWord(string text, ref int pos)
		{
			int start = pos;
			// A word ends at a comma, colon, closing bracket or whitespace; in "12}" the word is
			// "12" and the brace is left for ReadEnd.
			while (pos < text.Length && ",:]}".IndexOf(text[pos]) < 0 && !char.IsWhiteSpace(text[pos]))
				pos++;
			// Reached when a value is missing, as in {"a":} where the brace follows the colon,
			// giving a zero-length word.
			if (pos == start)
				throw new FormatException("Value expected at " + pos);
			return text.Substring(start, pos - start);
		}

		private static string ParseString(string text, ref int pos)
		{
			StringBuilder sb = new StringBuilder();
			pos++;
			while (pos < text.Length && text[pos] != '"')
			{
				char c = text[pos++];
				// Escapes that are not in the switch, such as \" \\ and \/, keep the escaped
				// character itself, since c already holds it.
				if (c == '\\' && pos < text.Length)
				{
					c = text[pos++];
					switch (c)
					{
					case 'b': c = '\b'; break;
					case 'f': c = '\f'; break;
					case 'n': c = '\n'; break;
					case 'r': c = '\r'; break;
					case 't': c = '\t'; break;
					case 'u':
						c = (char)int.Parse(text.Substring(pos, 4), NumberStyles.HexNumber);
						pos += 4;
						break;
					}
				}
				sb.Append(c);
			}
			// Steps past the closing quote; if the loop stopped at the end of the text instead,
			// there was no closing quote.
			if (pos++ >= text.Length)
				throw new FormatException("Unterminated string");
			return sb.ToString();
		}
	}

	public class JSONData : JSONNode
	{
		private string m_Data;

		public JSONData(string aData)
		{
			m_Data = aData;
		}

		public override string Value { get { return m_Data; } }

		public override string ToString()
		{
			// Every leaf is written quoted and escaped, so a number read as 5 is written back as
			// "5".
			return "\"" + HttpUtility.JavaScriptStringEncode(m_Data) + "\"";
		}
	}

	public class JSONClass : JSONNode
	{
		/// <summary>
		/// Keeps insertion order, so ToString writes the keys in the order they were added.
		/// </summary>
		private OrderedDictionary<string, JSONNode> m_Dict = new OrderedDictionary<string, JSONNode>();

		public override JSONNode this[string aKey]
		{
			get
			{
				JSONNode node;
				return m_Dict.TryGetValue(aKey, out node) ? node : null;
			}
		}

		public override int Count { get { return m_Dict.Count; } }

		public IEnumerable<string> Keys { get { return m_Dict.Keys; } }

		public void Add(string aKey, JSONNode aItem)
		{
			m_Dict[aKey] = aItem;
		}

		public override bool ContainsKey(string aKey)
		{
			return m_Dict.ContainsKey(aKey);
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder("{");
			foreach (KeyValuePair<string, JSONNode> pair in m_Dict)
			{
				// Only the opening brace is in the builder before the first pair, so every pair
				// but the first is preceded by a comma.
				if (sb.Length > 1)
					sb.Append(',');
				sb.Append(new JSONData(pair.Key).ToString()).Append(':').Append(pair.Value.ToString());
			}
			return sb.Append('}').ToString();
		}
	}

	public class JSONArray : JSONNode
	{
		private List<JSONNode> m_List = new List<JSONNode>();

		/// <summary>
		/// An index out of range throws, unlike JSONClass, which returns null for a missing key.
		/// </summary>
		public override JSONNode this[int aIndex] { get { return m_List[aIndex]; } }
		public override int Count { get { return m_List.Count; } }

		public void Add(JSONNode aItem)
		{
			m_List.Add(aItem);
		}

		public override string ToString()
		{
			// string.Join calls each element's ToString, so nested objects and arrays are written
			// out recursively.
			return "[" + string.Join(",", m_List) + "]";
		}
	}
}
