// Plain stand-in for Unity's engine: only the parts this project uses, so it builds and runs without Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace UnityEngine
{
	[AttributeUsage(AttributeTargets.Field)]
	public class SerializeField : Attribute { }

	public class Object
	{
		internal bool destroyed;
		string m_Name;
		public virtual string name { get { return m_Name; } set { m_Name = value; } }

		public static T Instantiate<T>(T original) where T : Object
		{
			GameObject go = original is Component c ? c.gameObject : (GameObject)(Object)original;
			var map = new Dictionary<Object, Object>();
			GameObject copy = go.CloneTree(map);
			foreach (var pair in map)
				if (pair.Key is Component)
					CopyFields(pair.Key, pair.Value, map);
			if (copy.activeInHierarchy)
				copy.Wake();
			return (T)map[original];
		}

		static void CopyFields(Object src, Object dst, Dictionary<Object, Object> map)
		{
			for (Type t = src.GetType(); t != typeof(Object); t = t.BaseType)
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !typeof(Delegate).IsAssignableFrom(f.FieldType))
						f.SetValue(dst, Remap(f.GetValue(src), map));
		}

		static object Remap(object v, Dictionary<Object, Object> map)
		{
			if (v is Object o)
				return map.TryGetValue(o, out Object copy) ? copy : o;
			if (v is Events.UnityEventBase)
				return Activator.CreateInstance(v.GetType());
			if (v is Array a && typeof(Object).IsAssignableFrom(a.GetType().GetElementType()))
			{
				var na = (Array)a.Clone();
				for (int i = 0; i < na.Length; i++)
					na.SetValue(Remap(na.GetValue(i), map), i);
				return na;
			}
			// Any other reference value, such as a List or a plain serializable class, is shared
			// by the original and the copy; Unity's Instantiate gives the copy its own serialized
			// copy.
			return v;
		}

		/// <summary>
		/// Destroys at once and sends no OnDisable or OnDestroy; Unity defers destruction to the
		/// end of the frame and sends those messages.
		/// </summary>
		public static void Destroy(Object obj)
		{
			if (obj is GameObject go)
			{
				go.transform.parent?.children.Remove(go.transform);
				go.MarkDestroyed();
			}
			else
			{
				obj.destroyed = true;
				if (obj is Component c)
					c.gameObject.components.Remove(c);
			}
			Coroutine.Stop(co => co.owner.destroyed);
		}

		public static void DontDestroyOnLoad(Object obj) { }

		public static bool operator ==(Object a, Object b)
		{
			if (a is null || b is null)
				return (a is null || a.destroyed) && (b is null || b.destroyed);
			return ReferenceEquals(a, b);
		}
		public static bool operator !=(Object a, Object b) { return !(a == b); }
		public static implicit operator bool(Object o) { return o != null; }
		public override bool Equals(object other) { return ReferenceEquals(this, other); }
		public override int GetHashCode() { return base.GetHashCode(); }
	}

	public class GameObject : Object
	{
		static readonly List<GameObject> all = new List<GameObject>();
		internal readonly List<Component> components = new List<Component>();
		bool active = true;
		public RectTransform transform { get; }

		public GameObject(string name)
		{
			this.name = name;
			transform = new RectTransform { gameObject = this };
			components.Add(transform);
			all.Add(this);
		}

		public bool activeSelf { get { return active; } }
		public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

		/// <summary>
		/// Inactive objects are found here too; Unity's GameObject.Find returns only active ones.
		/// </summary>
		public static GameObject Find(string name) { return all.Find(g => g.name == name); }

		public T AddComponent<T>() where T : Component, new()
		{
			var c = new T { gameObject = this };
			components.Add(c);
			if (activeInHierarchy)
				c.Wake();
			return c;
		}

		public T GetComponent<T>()
		{
			foreach (Component c in components)
				if (c is T t)
					return t;
			return default;
		}

		public void SetActive(bool value)
		{
			if (value == active)
				return;
			active = value;
			// Deactivating stops coroutines but sends no OnDisable, which Unity would send.
			if (!value)
				Coroutine.Stop(co => !co.owner.gameObject.activeInHierarchy);
			else if (activeInHierarchy)
				Wake();
		}

		internal void Wake()
		{
			foreach (Component c in components.ToArray())
				if (activeInHierarchy && !c.destroyed)
					c.Wake();
			foreach (Transform child in transform.children.ToArray())
				if (child.gameObject.activeInHierarchy)
					child.gameObject.Wake();
		}

		internal void MarkDestroyed()
		{
			destroyed = true;
			all.Remove(this);
			foreach (Component c in components)
				c.destroyed = true;
			foreach (Transform child in transform.children)
				child.gameObject.MarkDestroyed();
		}

		internal GameObject CloneTree(Dictionary<Object, Object> map)
		{
			var go = new GameObject(name) { active = active };
			map[this] = go;
			foreach (Component c in components)
			{
				Component cc = go.transform;
				if (c != transform)
				{
					cc = (Component)Activator.CreateInstance(c.GetType());
					cc.gameObject = go;
					go.components.Add(cc);
				}
				map[c] = cc;
			}
			foreach (Transform child in transform.children)
				child.gameObject.CloneTree(map).transform.SetParent(go.transform);
			return go;
		}
	}

	public class Component : Object
	{
		bool awoken;
		public GameObject gameObject { get; internal set; }
		public RectTransform transform { get { return gameObject.transform; } }
		public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
		public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

		/// <summary>
		/// Only Awake and OnEnable are ever sent; Start, Update and Unity's other messages never
		/// run in this stub.
		/// </summary>
		internal void Wake()
		{
			if (!awoken)
			{
				awoken = true;
				Send("Awake");
			}
			Send("OnEnable");
		}

		void Send(string message)
		{
			FindMethod(GetType(), message)?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
		}

		internal static MethodInfo FindMethod(Type t, string name)
		{
			for (; t != null; t = t.BaseType)
			{
				MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				if (m != null)
					return m;
			}
			return null;
		}
	}

	public class Transform : Component, IEnumerable
	{
		internal readonly List<Transform> children = new List<Transform>();
		[SerializeField] Vector3 m_Position;
		[SerializeField] Vector3 m_LocalScale = Vector3.one;

		public Transform parent { get; private set; }
		public Vector3 position { get { return m_Position; } set { m_Position = value; } }
		public Vector3 localScale { get { return m_LocalScale; } set { m_LocalScale = value; } }

		public void SetParent(Transform parent)
		{
			this.parent?.children.Remove(this);
			this.parent = parent;
			parent?.children.Add(this);
		}

		public IEnumerator GetEnumerator()
		{
			for (int i = 0; i < children.Count; i++)
				yield return children[i];
		}
	}

	public class RectTransform : Transform
	{
		[SerializeField] Vector2 m_AnchoredPosition;
		[SerializeField] Vector2 m_SizeDelta;
		public Vector2 anchoredPosition { get { return m_AnchoredPosition; } set { m_AnchoredPosition = value; } }
		public Vector2 sizeDelta { get { return m_SizeDelta; } set { m_SizeDelta = value; } }
	}

	public class Behaviour : Component
	{
		[SerializeField] bool m_Enabled = true;
		/// <summary>
		/// Setting enabled here calls neither OnEnable nor OnDisable, as Unity would.
		/// </summary>
		public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
	}

	public class MonoBehaviour : Behaviour
	{
		public Coroutine StartCoroutine(IEnumerator routine) { return new Coroutine(this, null, routine); }

		public Coroutine StartCoroutine(string methodName)
		{
			MethodInfo m = FindMethod(GetType(), methodName);
			if (m == null || m.ReturnType != typeof(IEnumerator))
			{
				Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
				return null;
			}
			return new Coroutine(this, methodName, (IEnumerator)m.Invoke(this, null));
		}

		public void StopCoroutine(string methodName) { Coroutine.Stop(co => ReferenceEquals(co.owner, this) && co.name == methodName); }
	}

	public class YieldInstruction { }

	public class WaitForSeconds : YieldInstruction
	{
		internal readonly float seconds;
		public WaitForSeconds(float seconds) { this.seconds = seconds; }
	}

	public sealed class Coroutine : YieldInstruction
	{
		internal static readonly List<Coroutine> running = new List<Coroutine>();
		internal readonly MonoBehaviour owner;
		internal readonly string name;
		readonly IEnumerator routine;
		internal object wait;
		float until;
		internal bool done;

		internal Coroutine(MonoBehaviour owner, string name, IEnumerator routine)
		{
			this.owner = owner;
			this.name = name;
			this.routine = routine;
			running.Add(this);
			Step();
		}

		internal bool Live { get { return owner != null && owner.gameObject.activeInHierarchy; } }

		internal bool Ready
		{
			get
			{
				if (wait is WaitForSeconds) return Time.time >= until;
				if (wait is WWW w) return w.isDone;
				// Any other yielded value, a Coroutine included, resumes on the next frame; Unity
				// makes a yielded Coroutine wait until it finishes.
				return true;
			}
		}

		internal void Step()
		{
			try
			{
				if (!routine.MoveNext())
				{
					Finish();
					return;
				}
			}
			catch (Exception e)
			{
				Debug.LogError(e);
				Finish();
				return;
			}
			wait = routine.Current;
			if (wait is WaitForSeconds s)
				until = Time.time + s.seconds;
		}

		void Finish()
		{
			done = true;
			running.Remove(this);
		}

		internal static void Stop(Predicate<Coroutine> match)
		{
			foreach (Coroutine co in running.FindAll(match))
				co.Finish();
		}
	}

	public static class Host
	{
		public static HashSet<string> InstalledPackages = new HashSet<string>();
		public static List<string> Opened = new List<string>();
		/// <summary>The file that keeps PlayerPrefs across launches; null keeps them in memory.</summary>
		public static string PrefsFile;

		public static bool Waiting { get { return Coroutine.running.Exists(co => co.wait is WWW && co.Live); } }

		public static void RunFrame(float deltaTime = 0.02f)
		{
			Time.time += deltaTime;
			foreach (Coroutine co in Coroutine.running.ToArray())
				if (!co.done && co.Live && co.Ready)
					co.Step();
		}
	}

	public enum RuntimePlatform { WindowsEditor, Android, IPhonePlayer }

	public static class Application
	{
		public static RuntimePlatform platform = RuntimePlatform.WindowsEditor;
		public static string temporaryCachePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "UnityCache");

		public static void OpenURL(string url)
		{
			Console.WriteLine("OpenURL: " + url);
			Host.Opened.Add(url);
		}
	}

	public static class Screen
	{
		/// <summary>
		/// Fixed at 1280 by 720; Unity reports the real screen size.
		/// </summary>
		public static int width = 1280, height = 720;
	}

	public static class Time
	{
		static readonly Stopwatch watch = Stopwatch.StartNew();
		/// <summary>
		/// Moves only when Host.RunFrame adds its deltaTime, 0.02 by default; Unity advances it
		/// every frame on its own.
		/// </summary>
		public static float time { get; internal set; }
		public static float realtimeSinceStartup { get { return (float)watch.Elapsed.TotalSeconds; } }
	}

	public static class Random
	{
		public static int Range(int minInclusive, int maxExclusive) { return maxExclusive <= minInclusive ? minInclusive : System.Random.Shared.Next(minInclusive, maxExclusive); }
	}

	public static class Mathf
	{
		public static float Abs(float f) { return Math.Abs(f); }
	}

	public static class Debug
	{
		public static void Log(object message) { Console.Out.WriteLine(message); }
		public static void LogError(object message) { Console.Error.WriteLine(message); }
	}

	public static class PlayerPrefs
	{
		static Dictionary<string, string> prefs;

		static Dictionary<string, string> Prefs
		{
			get
			{
				if (prefs == null)
					prefs = Host.PrefsFile != null && File.Exists(Host.PrefsFile) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Host.PrefsFile)) : new Dictionary<string, string>();
				return prefs;
			}
		}

		static void Write()
		{
			if (Host.PrefsFile != null)
				File.WriteAllText(Host.PrefsFile, JsonSerializer.Serialize(prefs));
		}

		public static string GetString(string key, string defaultValue = "") { return Prefs.TryGetValue(key, out string value) ? value : defaultValue; }
		public static void SetString(string key, string value) { Prefs[key] = value; Write(); }
		public static void DeleteKey(string key) { Prefs.Remove(key); Write(); }
		public static void DeleteAll() { Prefs.Clear(); Write(); }
		/// <summary>
		/// Does nothing because SetString, DeleteKey and DeleteAll already write Host.PrefsFile;
		/// Unity writes to disk on Save or on quit.
		/// </summary>
		public static void Save() { }
	}

	public class WWW
	{
		static readonly HttpClient client = new HttpClient();
		volatile bool done;
		public bool isDone { get { return done; } }
		public string error { get; private set; }
		public byte[] bytes { get; private set; } = Array.Empty<byte>();
		public string text { get { return Encoding.UTF8.GetString(bytes); } }

		public WWW(string url) : this(url, null, null) { }

		public WWW(string url, byte[] postData, Dictionary<string, string> headers)
		{
			var request = new HttpRequestMessage(postData == null ? HttpMethod.Get : HttpMethod.Post, url);
			if (postData != null)
				request.Content = new ByteArrayContent(postData);
			if (headers != null)
				foreach (var h in headers)
					if (!request.Headers.TryAddWithoutValidation(h.Key, h.Value))
						request.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
			_ = Send(request);
		}

		async Task Send(HttpRequestMessage request)
		{
			try
			{
				using HttpResponseMessage response = await client.SendAsync(request);
				bytes = await response.Content.ReadAsByteArrayAsync();
				if (!response.IsSuccessStatusCode)
					error = (int)response.StatusCode + " " + response.ReasonPhrase;
			}
			catch (Exception e)
			{
				error = e.Message;
			}
			done = true;
		}
	}

	public class Texture : Object
	{
		public int width { get; protected set; }
		public int height { get; protected set; }
	}

	public class Texture2D : Texture
	{
		Color[] pixels;

		public Texture2D(int width, int height)
		{
			this.width = width;
			this.height = height;
			pixels = new Color[width * height];
		}

		// Reads only the size from a PNG's IHDR; pixels are not decoded, a loaded image is all white.
		public bool LoadImage(byte[] data)
		{
			byte[] png = { 137, 80, 78, 71, 13, 10, 26, 10 };
			if (data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(png))
				return false;
			width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
			height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
			pixels = new Color[width * height];
			Array.Fill(pixels, Color.white);
			return true;
		}

		public Color[] GetPixels() { return (Color[])pixels.Clone(); }
		/// <summary>
		/// An out-of-range x or y reads the wrong pixel or throws here; Unity clamps or repeats the
		/// coordinates by the wrap mode.
		/// </summary>
		public Color GetPixel(int x, int y) { return pixels[y * width + x]; }

		public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
		{
			if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > width || y + blockHeight > height || colors.Length < blockWidth * blockHeight)
				throw new ArgumentException("SetPixels: block outside the texture or too few colors");
			for (int row = 0; row < blockHeight; row++)
				Array.Copy(colors, row * blockWidth, pixels, (y + row) * width + x, blockWidth);
		}

		public void Apply() { }
	}

	public class Sprite : Object
	{
		public Texture2D texture { get; private set; }
		/// <summary>
		/// rect and pivot are ignored; the sprite only keeps its texture.
		/// </summary>
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return new Sprite { texture = texture }; }
	}

	public struct Vector2
	{
		public float x, y;
		public Vector2(float x, float y) { this.x = x; this.y = y; }
		public static Vector2 zero { get { return new Vector2(0, 0); } }
		public static implicit operator Vector3(Vector2 v) { return new Vector3(v.x, v.y, 0); }
		public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }
		public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1})", x, y); }
	}

	public struct Vector3
	{
		public float x, y, z;
		public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
		public static Vector3 one { get { return new Vector3(1, 1, 1); } }
		public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", x, y, z); }
	}

	public struct Rect
	{
		public float x, y, width, height;
		public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
	}

	public struct Color
	{
		public float r, g, b, a;
		public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
		public static Color white { get { return new Color(1, 1, 1); } }
		public static Color clear { get { return new Color(0, 0, 0, 0); } }
		public static bool operator ==(Color p, Color q) { return p.r == q.r && p.g == q.g && p.b == q.b && p.a == q.a; }
		public static bool operator !=(Color p, Color q) { return !(p == q); }
		public override bool Equals(object other) { return other is Color c && this == c; }
		public override int GetHashCode() { return HashCode.Combine(r, g, b, a); }
	}
}
