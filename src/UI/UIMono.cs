/*
 * Base for UI behaviours that keep their buttons, images, texts, inputs and rect transforms in
 * arrays; Awake sends each button's click to OnButtonEvent with the button's array index.
 */
using UnityEngine;
using UnityEngine.UI;

namespace CrossPromotion.UI
{
	public class UIMono : MonoBehaviour
	{
		public Button[] m_Btn;
		public Image[] m_Img;
		public Text[] m_Txt;
		public InputField[] m_If;
		public RectTransform[] m_Rt;
		public RectTransform m_Transform;

		protected virtual void Awake()
		{
			m_Transform = (RectTransform)transform;
			// With m_Btn still null at Awake no click listener is added, so the arrays must be
			// filled before the object becomes active.
			if (m_Btn == null)
				return;

			for (int i = 0; i < m_Btn.Length; ++i)
			{
				// Each listener needs its own copy of the index; if they all captured i, every
				// click would report m_Btn.Length.
				int buttonId = i;
				m_Btn[i].onClick.AddListener(() => OnButtonEvent(buttonId));
			}
		}

		public virtual void OnButtonEvent(int buttonId)
		{
		}
	}
}
