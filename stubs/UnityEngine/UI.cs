// Plain stand-in for Unity's engine: events, pointer events and UI components, only what this project uses.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
	public delegate void UnityAction();
	public delegate void UnityAction<T0>(T0 arg0);

	public abstract class UnityEventBase { }

	public class UnityEvent : UnityEventBase
	{
		UnityAction calls;
		public void AddListener(UnityAction call) { calls += call; }
		public void Invoke() { calls?.Invoke(); }
	}

	public class UnityEvent<T0> : UnityEventBase
	{
		UnityAction<T0> calls;
		public void AddListener(UnityAction<T0> call) { calls += call; }
		public void Invoke(T0 arg0) { calls?.Invoke(arg0); }
	}
}

namespace UnityEngine.EventSystems
{
	public class PointerEventData
	{
		public GameObject pointerDrag;
	}

	public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
	public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
	public interface IDropHandler { void OnDrop(PointerEventData eventData); }
}

namespace UnityEngine.UI
{
	public class Graphic : MonoBehaviour
	{
		public RectTransform rectTransform { get { return transform; } }
	}

	public class Image : Graphic
	{
		public Sprite sprite;
	}

	public class Text : Graphic
	{
		public string text;
	}

	public class Selectable : MonoBehaviour { }

	public class Button : Selectable, IPointerDownHandler, IPointerClickHandler
	{
		public class ButtonClickedEvent : UnityEvent { }
		public ButtonClickedEvent onClick = new ButtonClickedEvent();
		public virtual void OnPointerDown(PointerEventData eventData) { }
		/// <summary>
		/// Invokes onClick on every click, where Unity's Button first skips a button that is
		/// inactive or not interactable.
		/// </summary>
		public virtual void OnPointerClick(PointerEventData eventData) { onClick.Invoke(); }
	}

	public class InputField : Selectable
	{
		public string text;
	}

	public class ScrollRect : MonoBehaviour
	{
		public class ScrollRectEvent : UnityEvent<Vector2> { }
		public bool horizontal = true, vertical = true;
		/// <summary>
		/// Nothing in this stub ever raises onValueChanged; Unity raises it as the content scrolls.
		/// </summary>
		public ScrollRectEvent onValueChanged = new ScrollRectEvent();
	}
}
