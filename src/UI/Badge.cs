/*
 * Drives a promotional badge made of a speech bubble, a label sprite, an optional game icon and an
 * optional countdown. SetInfo either fills the badge with default text when no offer is given, or
 * copies the offer's text, label index, icon URL and end time. When the offer's timer flag is 1,
 * it also starts the one-second Co_Timer. The icon is loaded asynchronously through UrlImageLoader
 * and painted into the shared m_Texture instead of being set as a sprite. SetInfo, Co_Timer and
 * OnEnable share _timerUpdate, and _gameIconUrl decides which load result is accepted and what
 * Dispose hands back to the pool.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using CrossPromotion.Static;

namespace CrossPromotion.UI
{
	public class Badge : UIMono
	{
		private enum BTN
		{
			collider = 0,
			Max,
		}
		public delegate void EVENT();
		public delegate DateTime EVENT_DateTime();

		private enum RT
		{
			Max,
		}
		private enum TXT
		{
			speech = 0,
			time,
			Max,
		}
		private enum IF
		{
			Max,
		}
		private enum IMG
		{
			Bg						,
			box_front			,
			text						,
            speechbubble		,
			gameIcon				,
			time_bg				,
			Max,
		}

		/// <summary>
		/// Each indexer casts its enum to int, so IMG.gameIcon reads m_Img[4] and TXT.time reads
		/// m_Txt[1]; reordering an enum changes which UI element every call touches.
		/// </summary>
		private Button this[BTN id] { get { return m_Btn[(int)id]; } }
		private Image this[IMG id] { get { return m_Img[(int)id]; } }
		private Text this[TXT id] { get { return m_Txt[(int)id]; } }
		private InputField this[IF id] { get { return m_If[(int)id]; } }
		private RectTransform this[RT id] { get { return m_Rt[(int)id]; } }

        public enum LabelStatus
        {
            /// <summary>
            /// These values double as indexes into m_LabelSprite; Normal (0) is the sprite used
            /// when there is no offer.
            /// </summary>
            Normal = 0,		//通常
            Update = 1,
            Events = 2,
            FeverTime = 3,
            PreOrder = 4,
            MAX
        }

		public EVENT OnButtonClicked;
		public EVENT OnTimerEnd;
		public EVENT_DateTime GetUTCNow;
		/// <summary>
		/// Indexed by LabelStatus.Normal or directly by the offer's badge_label; an index outside
		/// the array throws IndexOutOfRangeException.
		/// </summary>
		public Sprite[] m_LabelSprite;
		public Texture2D m_Texture;
		private string _gameIconUrl;
		private DateTime _end_UTC_Time;

		public void SetInfo(EVENT onButtonClicked, EVENT onTimerEnd, SpecialOffer spOffer)
		{
            this[IMG.speechbubble].enabled = true;
            this[TXT.speech].enabled = true;
            this[IMG.text].enabled = true;

            //万が一_gameIconUrlがまだ残っていたら返却しておく
            if( _gameIconUrl != null )
            {
                UrlImageLoader.it.ReturnToPool( _gameIconUrl );
            }
            // Cleared before the branch so that the null-offer path leaves no URL for Dispose or a
            // late load callback to match.
            _gameIconUrl = null;

			OnButtonClicked = onButtonClicked;
			if(spOffer == null)
			{
				this[IMG.text].sprite = m_LabelSprite[(int)LabelStatus.Normal];
                // Setting _timerUpdate to false does not stop a running Co_Timer at once: the
                // coroutine sees it after its current one-second wait and exits without calling
                // OnTimerEnd, and OnEnable will not restart it.
                this[IMG.time_bg].enabled = this[TXT.time].enabled = this[IMG.gameIcon].enabled = _timerUpdate = false;
                this[TXT.speech].text = Manager.GetUIText( "SPEECH_BUBBLE_NORMAL" );
			}
			else
			{
                _gameIconUrl = spOffer.app_icon;
			    OnTimerEnd = onTimerEnd;
				GetUTCNow = TimeManager.GetUtcNow;
				// DateTime.Parse throws FormatException when ended is not a recognizable date
				// string.
				_end_UTC_Time = DateTime.Parse(spOffer.ended);
                this[TXT.speech].text = spOffer.speech_bubble;

                this[TXT.time].enabled = this[IMG.time_bg].enabled = _timerUpdate = (spOffer.timer == 1);

				// Stopping by name only affects coroutines started by the same name, so every
				// start and stop here and in OnEnable uses the string form; stopping first keeps a
				// second SetInfo from running two timers.
				StopCoroutine("Co_Timer");
				if(_timerUpdate && GetUTCNow != null)
				{
					StartCoroutine("Co_Timer");
				}

				this[IMG.text].sprite = m_LabelSprite[spOffer.badge_label];
                SetUrlImages();
			}
		}

        public override void OnButtonEvent(int buttonId)
        {
            base.OnButtonEvent(buttonId);

            switch ((BTN)buttonId)
            {
                case BTN.collider:
                    if (OnButtonClicked != null)
                    {
                        OnButtonClicked();
                    }
                    break;
            }
        }

        bool _timerUpdate = false;
		/// <summary>
		/// Example: with 1 day 3 hours left it shows 1 followed by the DAYS_LEFT text; with 5 h 2
		/// min 9 s left it shows 05:02:09. The end test runs after the text is written, so
		/// OnTimerEnd fires on the first tick whose span has gone negative, up to one second after
		/// the end time.
		/// </summary>
		IEnumerator Co_Timer()
		{
			_timerUpdate = true;
			while(_timerUpdate)
			{
				TimeSpan ts = _end_UTC_Time - GetUTCNow();

				if (ts.Days > 0)
				{
					this[TXT.time].text = string.Format("{0} {1}", ts.Days, Manager.GetUIText("DAYS_LEFT"));
				}
				else
				{
					this[TXT.time].text = string.Format("{0:00}:{1:00}:{2:00}", ts.Hours, ts.Minutes, ts.Seconds);
				}

				if(ts.TotalSeconds < 0)
				{
					_timerUpdate = false;
					if (OnTimerEnd != null) OnTimerEnd();
					yield break;
				}

				yield return new WaitForSeconds(1.0f);
			}
		}

		/// <summary>
		/// The bubble starts hidden at scale zero for 10 seconds, then shows at full scale for 10
		/// seconds, repeating until the object is disabled; OnEnable restarts it from the hidden
		/// phase.
		/// </summary>
		IEnumerator Co_ScaleAnimation()
		{
			var t = this[IMG.speechbubble].rectTransform;

			while (true)
			{
				t.localScale = new Vector3(0, 0, 1);
                yield return new WaitForSeconds(10.0f);
				t.localScale = Vector3.one;
                yield return new WaitForSeconds(10.0f);
			}
		}

        /// <summary>
        /// Returns only the icon URL taken in SetInfo; it neither stops the coroutines nor clears
        /// _gameIconUrl.
        /// </summary>
        public void Dispose()
        {
            UrlImageLoader.it.ReturnToPool( _gameIconUrl );
        }

        private void SetUrlImages()
        {
            // The icon stays hidden unless a load for the current URL succeeds.
            this[IMG.gameIcon].enabled = false;
            //UI処理
            if (!Util.IsNullOrEmpty(_gameIconUrl))
            {
                //文字列がついていたら、データの要求を行う
                UrlImageLoader.it.GetImage(_gameIconUrl,
                    //取得が完了したら呼び出されるメソッドを登録
                    delegate(String url, Texture2D tex)
                    {
                        //取得処理終了後、自分自身がもう無くなっている場合か、取得したUrlが異なっている場合は発生しない
                        //もしくは取得に失敗していたら発生しない
                        //もしくは取得したUrlを表示するGameObjectを非表示にしていた場合もnull
                        if(this == null || _gameIconUrl != url || tex == null || ( this[IMG.gameIcon] == null ) )
                        {
                            //Poolに入っていたら返却しておく
                            UrlImageLoader.it.ReturnToPool( url );
                            return;
                        }
                        if (tex != null)
                        {
                            this[IMG.gameIcon].enabled = true;
                            // Writes the downloaded pixels into a 76 by 76 block of m_Texture
                            // starting at x 2, y 180, and Apply uploads the change, so the icon
                            // appears through whatever displays m_Texture rather than through the
                            // gameIcon Image's sprite.
                            m_Texture.SetPixels(2, 180, 76, 76, tex.GetPixels() );
                            m_Texture.Apply();
                        }
                        else
                        {
                            this[IMG.gameIcon].enabled = false;
                        }
                    },
                    //キャッシュしない設定（Bannerはキャッシュ容量が多くなりがちなので）
                    false
                );
            }
        }

        /// <summary>
        /// Unity stops a MonoBehaviour's coroutines when its GameObject is deactivated, so both
        /// loops are restarted here; the timer resumes only if it has not ended and SetInfo has not
        /// switched it off.
        /// </summary>
        void OnEnable()
        {
            StopCoroutine("Co_ScaleAnimation");
            StartCoroutine("Co_ScaleAnimation");

            if (_timerUpdate)
            {
                StopCoroutine("Co_Timer");
                StartCoroutine("Co_Timer");
            }
        }
	}
}
