/*
 * Extends the promotion cell with an event label picked from event_labels, a game icon and an
 * optional countdown. Its own SetInfo overload fills the cell, stops any countdown and hides the
 * time display. Its private SetUrlImages then loads the game icon, reward icon and banner through
 * UrlImageLoader, with the same stale-result checks as the base class. A countdown appears only if
 * SetEventData is called after SetInfo; SetEventData starts Co_EventCounter with the end time and
 * clock delegate supplied by the caller. Dispose extends the base cleanup to the game icon URL and
 * its sprite.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using CrossPromotion.Static;

namespace CrossPromotion.UI
{
    //CellCorossInfoの特化版
    public class CellCrossPromotionInfoEvent : CellCrossPromotionInfo
    {
		/// <summary>
		/// These enums hide the base class's enums and read the inherited arrays with a different
		/// layout, for example IMG.doing is m_Img[2] here but m_Img[1] in the base class; the
		/// inherited OnButtonEvent still uses the base BTN, where collider is also 0.
		/// </summary>
		private enum BTN
		{
			collider = 0,
			Max,
		}
        public enum LabelStatus
        {
            Normal = 0,		//通常
            Update = 1,
            Events = 2,
            FeverTime = 3,
            PreOrder = 4,
            MAX
        }
		private enum RT
		{
			Max,
		}
		private enum TXT
		{
			info = 0,
			event_label,
			reward_label,
			Max,
		}
		private enum IF
		{
			Max,
		}
		private enum IMG
		{
			banner = 0,
			bg,
			doing,
			text_bg,
			confirm,
			Event,
	        TimeBack,
	        game_icon,
	        reward_icon,
	        Max,
		}
        //上のBTNやIMGは、Unity上でUIの名前をつける文法にしたがって書くので、メンバ変数が冗長になっている
        //ほんとは、enumの型の後に"= 0,"enumの値は手動で指定しなくてもよい。
        //参考 : http://msdn.microsoft.com/ja-jp/library/sbbt4032.aspx


        private Button this [BTN id] { get { return m_Btn[ (int)id ]; } }
		private Image this [IMG id] { get { return m_Img[(int)id]; } }
		private Text this[TXT id] { get { return m_Txt[(int)id]; } }
		private InputField this[IF id] { get { return m_If[(int)id]; } }
		private RectTransform this[RT id] { get { return m_Rt[(int)id]; } }
        /// <summary>
        /// Reads event_labels by LabelStatus, so LabelStatus.FeverTime reads event_labels[3].
        /// </summary>
        private Image this[LabelStatus id] { get { return event_labels[(int)id]; } }

		public delegate void EVENT_Timer();
		public delegate DateTime EVENT_DateTime();

		public EVENT_Timer OnTimerEnd;
		public EVENT_DateTime GetUTCNow;
		/// <summary>
		/// Indexed by badge_label in SetInfo; a null slot hides the Event image.
		/// </summary>
		public Image[] event_labels;

		private DateTime _end_UTC_Time;
		private string _gameIconUrl = null;

		#region property

		#endregion property

		#region public method

		/// <summary>
		/// This overload does not override the base SetInfo and never calls it, so no Status
		/// overlays are applied and the doing overlay follows isProgressing instead. A badge_label
		/// outside event_labels throws IndexOutOfRangeException.
		/// </summary>
		public void SetInfo(int idx, string bannerUrl, string gameIcon, string rewardIcon, string infoText, string rewardValue, string buttonLabel, int badge_label, bool isProgressing)
		{
			var eventLabel = event_labels[badge_label];
			this[IMG.Event].sprite = eventLabel != null ? eventLabel.sprite : null;
			this[IMG.Event].enabled = eventLabel != null;

			index = idx;
			_rewardIconUrl = rewardIcon;
			_bannerUrl = bannerUrl;

			this[IMG.doing].enabled = isProgressing;

			// The info text and its background show only for a non-empty string; a null or empty
			// one keeps the old text but hides it.
			if (!Util.IsNullOrEmpty(infoText)) this[TXT.info].text = infoText;
			if (rewardValue != null) this[TXT.reward_label].text = rewardValue;

			//表示非表示の調整
			this[IMG.text_bg].enabled = this[TXT.info].enabled = !Util.IsNullOrEmpty(infoText);
			// SetUrlImages runs afterwards and hides the reward label again, so the label becomes
			// visible only once the reward icon loads.
			this[TXT.reward_label].enabled = rewardValue != null;
			// Stops a countdown left from earlier data and hides its display, so SetEventData has
			// to follow SetInfo each time a countdown is wanted.
			StopCoroutine("Co_EventCounter");
	        this [IMG.TimeBack].enabled = this[TXT.event_label].enabled = false;

	        _gameIconUrl = gameIcon;

			SetUrlImages();

		}

		#endregion public method

		#region private method

		/// <summary>
		/// Hides the base class's private SetUrlImages; only this version runs from this SetInfo.
		/// </summary>
		private void SetUrlImages()
		{
			//disable画像の初期化
	        this[IMG.game_icon].enabled = false;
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
				        if(this == null || _gameIconUrl != url || tex == null || ( this[IMG.game_icon] == null ) )
				        {
							//Poolに入っていたら返却しておく
					        UrlImageLoader.it.ReturnToPool( url );
					        return;
				        }
				        this[IMG.game_icon].enabled = true;
				        // Unlike Badge, the game icon is shown as a new sprite on its own Image,
				        // which Dispose destroys.
				        this[IMG.game_icon].sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), Vector2.zero);
			        },
			        //キャッシュしない設定（Bannerはキャッシュ容量が多くなりがちなので）
			        false
		        );
	        }

			// The reward parts are hidden even when there is no reward URL, so a cell without a
			// reward icon never shows confirm, icon or value label.
			this[IMG.confirm].enabled = this[IMG.reward_icon].enabled = this[TXT.reward_label].enabled = false;
			if (!Util.IsNullOrEmpty(_rewardIconUrl))
			{
				UrlImageLoader.it.GetImage(_rewardIconUrl,
					delegate (String url, Texture2D tex)
					{
						if (this == null || _rewardIconUrl != url || tex == null || (this[IMG.reward_icon] == null) )
						{
							//Poolに入っていたら返却しておく
							UrlImageLoader.it.ReturnToPool( url );
							return;
						}

						this[IMG.confirm].enabled = this[IMG.reward_icon].enabled = this[TXT.reward_label].enabled = true;
						this[IMG.reward_icon].sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), Vector2.zero);
					},
					//キャッシュしない設定（Bannerはキャッシュ容量が多くなりがちなので）
					false
				);
			}

			//BannerのURL処理は
			this[IMG.banner].enabled = false;
			//うまく行っていなかったら終了する
			if (!Util.IsNullOrEmpty(_bannerUrl))
			{
				//文字列がついていたら、データの要求を行う
				UrlImageLoader.it.GetImage(_bannerUrl,
					//取得が完了したら呼び出されるメソッドを登録
					delegate(String url, Texture2D tex)
					{
						if (this == null || _bannerUrl != url || tex == null || ( this[IMG.banner] == null ) )
						{
							//Poolに入っていたら返却しておく
							UrlImageLoader.it.ReturnToPool( url );
							return;
						}

						// Only a successful load of the current URL shows the banner; since the
						// banner was hidden before the URL check, an empty URL leaves it hidden.
						this[IMG.banner].enabled = true;
						this[IMG.banner].sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), Vector2.zero);
					},
					//キャッシュしない設定（Bannerはキャッシュ容量が多くなりがちなので）
					false
				);
			}

		}
		#endregion private method

		/// <summary>
		/// Cleared only by Co_EventCounter once the end time has passed.
		/// </summary>
		bool _timerUpdate = false;
		/// <summary>
		/// getUTCNow is called on every tick and its result is subtracted from endUTCTime directly,
		/// so both have to use the same time base.
		/// </summary>
		public void SetEventData(EVENT_Timer onTimerEnd, EVENT_DateTime getUTCNow, DateTime endUTCTime)
		{
			OnTimerEnd = onTimerEnd;
			_end_UTC_Time = endUTCTime;
			GetUTCNow = getUTCNow;
			StartCoroutine("Co_EventCounter");
		}

		/// <summary>
		/// Shows the time background and label, then updates once a second. With at least one whole
		/// day left it shows the day count and the DAYS_LEFT text, for example 2 for 2 days 4
		/// hours; with less it shows hh:mm:ss, such as 23:59:07. OnTimerEnd fires on the first tick
		/// after the end time.
		/// </summary>
		IEnumerator Co_EventCounter()
		{
			this[IMG.TimeBack].enabled = true;
			_timerUpdate = true;
			this[TXT.event_label].enabled = true;
			while(_timerUpdate)
			{
				TimeSpan ts = _end_UTC_Time - GetUTCNow();

				if (ts.Days > 0)
				{
					this [TXT.event_label].text = string.Format("{0} {1}", ts.Days, Manager.GetUIText("DAYS_LEFT"));
				}
				else
				{
					this [TXT.event_label].text = string.Format("{0:00}:{1:00}:{2:00}", ts.Hours, ts.Minutes, ts.Seconds);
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
		/// Sprites made by Sprite.Create are not released along with the Image, so the game icon
		/// sprite is destroyed explicitly.
		/// </summary>
		public override void Dispose ()
		{
			base.Dispose ();
			//Badgeで使っていたGameIconも破棄する
			UrlImageLoader.it.ReturnToPool( _gameIconUrl );
			if( this[IMG.game_icon].sprite != null )
				Destroy( this[IMG.game_icon].sprite );
		}
    }
}
