/*
 * Builds and runs the cross-promotion popup, a scrolling list with an optional special-offer cell
 * first and one cell per promotion after it. SetInfo is the entry point. It resets the cell
 * prefabs and fills the texts. It applies the portrait layout when the screen is not wider than
 * tall, creates the cells, then lays them out in a row or a grid. Selecting a cell either asks the
 * Manager for a user promotion and then leaves for the target app or link, or leaves at once when
 * the promotion is already running, finished or out of date. _cellList, _infoList and _spOffer are
 * shared by creation, selection and disposal, and their slot indices must agree.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using CrossPromotion.SimpleJSON;
using CrossPromotion;
using CrossPromotion.Server;

namespace CrossPromotion.UI
{
	public class PopupCrossPromotion : UIMono
	{
		/// <summary>
		/// Extra space added after the last cell when sizing the scroll container, in either
		/// direction.
		/// </summary>
		private const float END_MARGIN = 10.0f;


        /// <summary>
        /// Each enum value is cast to int and used as an index into the matching array through the
        /// indexers below, so member order must follow that array's order. OnButtonEvent also casts
        /// incoming button ids to BTN.
        /// </summary>
        private enum BTN
        {
			help,
			close,
			helpClose,
            Max,
        }

        private enum IMG
        {
          	wood_pattern_1,
          	wood_pattern_2,
		  	Cover_R,
            Cover_L,
			Cover_T,
			Cover_B,
            Max,
        }

        private enum TXT
        {
			help_label,
			label_top,
			label_bottom,
			Max
        }

        private enum IF
        {
			Max,
        }

        private enum RT
        {
			container,
          	Max,
        }

        public delegate void Event_Button();

        public ScrollRect m_ScrollRect;
        public CellCrossPromotionInfo m_PrefabCell;
        public CellCrossPromotionInfoEvent m_PrefabCellEvent;

        public Event_Button OnClose;
        public int userPlayedStage = 100;
        
        private Button this[BTN id]
        {
            get { return m_Btn[(int)id]; }
        }
        private Image this[IMG id]
        {
            get { return m_Img[(int)id]; }
        }
        private Text this[TXT id]
        {
            get { return m_Txt[(int)id]; }
        }
        private InputField this[IF id]
        {
            get { return m_If[(int)id]; }
        }
        private RectTransform this[RT id]
        {
            get { return m_Rt[(int)id]; }
        }
        
		/// <summary>
		/// Cells in display order after empty slots are removed. The prefab objects themselves may
		/// be among them.
		/// </summary>
		private CellCrossPromotionInfo[] _cellList = null;
		private CrossPromotion.Static.Xpromo[] _infoList = null;
		private CrossPromotion.Static.SpecialOffer _spOffer = null;
		/// <summary>
		/// Set just before a normal promotion request and read when its callback runs, so it holds
		/// the most recently selected target.
		/// </summary>
		private int targetAppId = 0;
		private bool _isVerticalMode = false;


        public override void OnButtonEvent(int buttonId)
        {
            base.OnButtonEvent(buttonId);

            switch ((BTN)buttonId)
            {
                case BTN.help:
					// The helpClose button's object doubles as the help bubble, so its active
					// state tells whether the bubble is open.
					ShowHelpBubble(!this[BTN.helpClose].gameObject.activeSelf);
					break;
				case BTN.helpClose:
					ShowHelpBubble(false);
					break;
                case BTN.close:
                    Dispose();

                    if (null != OnClose)
                        OnClose();
					break;
            }
        }

        private void ShowHelpBubble(bool visible)
        {
           	this[BTN.helpClose].gameObject.SetActive(visible);
        }


        private void SetText()
        {
			this[TXT.help_label].text = Manager.GetUIText("POPUP_HELP_LABEL");
			this[TXT.label_top].text = Manager.GetUIText("POPUP_HELP_TITLE");
			this[TXT.label_bottom].text = Manager.GetUIText("POPUP_HELP_DESCRIPTION");
		}

		/// <summary>
		/// Also passed as the timer callback of a timed special-offer cell, so it can run again
		/// while the popup is open and rebuild every cell.
		/// </summary>
		public void SetInfo()
		{
			m_PrefabCell.Reset();
			m_PrefabCellEvent.Reset();

			ShowHelpBubble(false);

			SetText();

			// A square screen counts as portrait. SetObjectPosition reads this flag, so it must be
			// set first.
			_isVerticalMode = Screen.width <= Screen.height;
			SetObjectPosition();

			// SetSlotPosition needs the finished _cellList, so CreateSlots must run before it.
			CreateSlots();

			SetSlotPosition();
		}


		private System.DateTime GetNow()
		{
			return TimeManager.GetUtcNow();
		}

		private void CreateSlots()
		{
			m_PrefabCell.Reset();
			m_PrefabCellEvent.Reset(); 

			// Cells from an earlier run are released and destroyed, except those whose index is
			// -1, which the code treats as the prefab.
			if(_cellList != null)
			{
				for(int i = 0; i < _cellList.Length; i++)
				{
					if(_cellList[i].index == -1) // prefab
						continue;

					_cellList[i].Dispose();
					Object.Destroy(_cellList[i].gameObject);
				}
			}
						
			int offset = 0;
			_spOffer = Manager.GetValidSpecialOffer(); // 스폐셜 오퍼
			// With no offer, 0 is passed instead of a related promotion id.
			_infoList = Manager.GetValidCrossPromotionInfoList(_spOffer != null ? _spOffer.related_xpromo_id : 0);
			// One slot per promotion, plus slot 0 for the offer. Example: an offer and three
			// promotions give four slots, with the offer at 0 and the promotions at 1 to 3.
			_cellList = new CellCrossPromotionInfo[_infoList.Length + (_spOffer == null ? 0 : 1)];
			
			UserPromo up = null;
			bool bDoing = false;
			string[] arrayReward = null;
			if(_spOffer != null)
			{
				// While the prefab's index reads -1, the prefab object itself is filled. Otherwise
				// a copy is instantiated.
				CellCrossPromotionInfoEvent clone = m_PrefabCellEvent.index == -1 ? m_PrefabCellEvent : Object.Instantiate(m_PrefabCellEvent);

				up = Manager.GetUserPromo(_spOffer.related_xpromo_id);

				if(up != null && up.status == (int)CrossPromotion.Server.UserPromoStatus.Doing)
				{
					bDoing = true;
				}

				// reward_item_ids is split on ':' and its third part is shown with a leading '+'.
				// With fewer than three parts, null is passed for the amount.
				arrayReward = _spOffer.reward_item_ids != null ? _spOffer.reward_item_ids.Split(':') : null ;
				clone.SetInfo(offset, _spOffer.banner_url, _spOffer.app_icon, _spOffer.reward_icon, _spOffer.banner_text, arrayReward == null || arrayReward.Length < 3 ? null : "+" + arrayReward[2], "", _spOffer.badge_label, bDoing);

				if(_spOffer.timer == 1) // 시간 설정 확인
				{
					// The event cell gets SetInfo as its timer callback, GetNow as its clock and
					// the parsed end time of the offer.
					clone.SetEventData(new CellCrossPromotionInfoEvent.EVENT_Timer(SetInfo), new CellCrossPromotionInfoEvent.EVENT_DateTime(GetNow), System.DateTime.Parse(_spOffer.ended));
				}

				clone.OnSelected = OnCellSelected;
				_cellList[offset] = clone;

				offset++;
			}

			for(int i = 0; i < _infoList.Length; i++)
			{
				CellCrossPromotionInfo.Status status = CellCrossPromotionInfo.Status.None;

				// A null entry gets no cell; its slot is dropped below.
				if(_infoList[i] == null)
					continue;

				string desc = _infoList[i].banner_text;
				up = Manager.GetUserPromo(_infoList[i].id);

				if(up != null)
				{
					// Doing keeps the banner text. Completed swaps in the
					// APP_<dest_app_id>_DEFAULT UI text.
					if(up.status == (int)UserPromoStatus.Doing)
					{
						status = CellCrossPromotionInfo.Status.Doing;
					}
					else if(up.status == (int)UserPromoStatus.Completed)
					{
						status = CellCrossPromotionInfo.Status.Done;
						desc = Manager.GetUIText(string.Format("APP_{0}_DEFAULT", _infoList[i].dest_app_id));
					}
				}

				// A promotion outside its window, or one failing the version check, is marked Done
				// with the default text. This overrides any status taken from the user promotion.
				if(!_infoList[i].IsAvailable(TimeManager.GetUtcNow()))
				{
					status = CellCrossPromotionInfo.Status.Done;
					desc = Manager.GetUIText(string.Format("APP_{0}_DEFAULT", _infoList[i].dest_app_id));
				}

				// Literal backslash-n pairs become line breaks, then each non-overlapping double
				// break is cut to one. Example: three breaks in a row end up as two.
				desc = desc.Replace("\\n", "\n");
				desc = desc.Replace("\n\n", "\n");

				CellCrossPromotionInfo clone = m_PrefabCell.index == -1 ? m_PrefabCell : Object.Instantiate(m_PrefabCell);
				// The cell index is offset + i, which OnCellSelected maps back into _infoList.
				clone.SetInfo(offset + i, _infoList[i].banner_url, _infoList[i].reward_icon, desc, "+" + _infoList[i].reward_value, _infoList[i].banner_btn, status);
				clone.OnSelected = OnCellSelected;					
				_cellList[offset + i] = clone;
			}

			// Slots left empty by null entries are removed, so after a null entry a cell's
			// position in _cellList can differ from its cell index.
			_cellList = System.Array.FindAll(_cellList, cell => cell != null);

			if(m_PrefabCell.index == -1) // prefab
				m_PrefabCell.gameObject.SetActive(false);
			if(m_PrefabCellEvent.index == -1) // prefab
				m_PrefabCellEvent.gameObject.SetActive(false);
		}

		/// <summary>
		/// idx is the cell index given in CreateSlots. When an offer exists, 0 means the offer
		/// cell.
		/// </summary>
		private void OnCellSelected(int idx)
		{
			UserPromo up = null;

			if(_spOffer != null && idx == 0)
			{
				if(_spOffer.related_xpromo_id > 0)
				{
					up = Manager.GetUserPromo(_spOffer.related_xpromo_id);
					if(up != null)
					{
						// A running promotion of the ClickToDoing type first has its type updated
						// through the Manager. Any other existing user promotion goes straight to
						// the offer's target.
						if(up.status == (int)UserPromoStatus.Doing &&
							up.type == (int)UserPromoType.ClickToDoing)
						{
							Manager.UpdateUserPromoTypes(OnSpecialOfferRequestDone, new string[]{up.id});
						}
						else 
							OnSpecialOfferRequestDone(true);
					}
					else
					{
						// With no user promotion yet, a request is sent only if the Manager knows
						// the related promotion.
						if(Manager.GetXpromo(_spOffer.related_xpromo_id) == null){
							OnSpecialOfferRequestDone(false);
						}
						else{
							Manager.RequestUserPromo(OnSpecialOfferRequestDone, _spOffer.related_xpromo_id.ToString(), RequestType.SpOffer, CrossPromotion.Server.Path.TreasurePopup_SpecialOffer);
						}
						
					}
				}
				else
				{
					// An offer with no related promotion id leads straight to its target.
					OnSpecialOfferRequestDone(true);
				}
			}
			else
			{
				CrossPromotion.Static.Xpromo xpInfo = _infoList[idx - (_spOffer == null ? 0 : 1)];
				up = Manager.GetUserPromo(xpInfo.id);

				// A promotion that is already running or completed, or no longer available, needs
				// no request and leads straight to the target app.
				if(up != null && (up.status == (int)CrossPromotion.Server.UserPromoStatus.Doing || up.status == (int)CrossPromotion.Server.UserPromoStatus.Completed))
				{
					OnButtonEvent((int)BTN.close);
					Manager.GoToApp(xpInfo.dest_app_id);
				}
				else if(!xpInfo.IsAvailable(GetNow()))
				{
					OnButtonEvent((int)BTN.close);
					Manager.GoToApp(xpInfo.dest_app_id);
				}
				else
				{
					targetAppId = xpInfo.dest_app_id;
					// The callback closes the popup and opens targetAppId on either request
					// result.
					Manager.RequestUserPromo((bool isSuccess)=>
					{
						OnButtonEvent((int)BTN.close);
						Manager.GoToApp(targetAppId);
					}, xpInfo.id.ToString(), RequestType.Normal, CrossPromotion.Server.Path.TreasurePopup_Normal);
				}
			}
		}

		private void OnSpecialOfferRequestDone(bool isSuccess)
		{
			if(_spOffer == null)
				return;

			// Without a link, the popup closes and opens the destination app. With a link, it
			// opens the link and the popup stays open.
			if(Util.IsNullOrEmpty(_spOffer.link_url))
			{
				OnButtonEvent((int)BTN.close);
				Manager.GoToApp(_spOffer.dest_app_id);
			}
			else
			{
				GoToURL(_spOffer.link_url);
			}
		}

		private void GoToURL(string url)
		{
			if(url == null)
				return;

			// Only strings starting with http, which includes https, are opened. Anything else is
			// ignored.
			if(url.StartsWith("http"))
			{
				Application.OpenURL(url);
			}
		}

		private void SetSlotPosition()
		{
			// With no cells there is nothing to place, and the container keeps its size.
			if(_cellList.Length == 0)
				return;

			_cellList[0].m_Transform.SetParent(this[RT.container]);
			_cellList[0].m_Transform.anchoredPosition = Vector2.zero;

			int lastIndex = _cellList.Length - 1;

			// Landscape lays the cells in one row, each starting where the previous one ends.
			// Example: three cells 200 wide sit at x 0, 200 and 400, and the container becomes 610
			// wide.
			if(Screen.width > Screen.height)
			{
				for(int i = 1; i < _cellList.Length; i++)
				{
					_cellList[i].m_Transform.SetParent(this[RT.container]);
					_cellList[i].m_Transform.localScale = Vector3.one;
					_cellList[i].m_Transform.anchoredPosition = new Vector2(_cellList[i - 1].m_Transform.anchoredPosition.x + _cellList[i - 1].m_Transform.sizeDelta.x, 0);
				}

				this[RT.container].sizeDelta = new Vector2(_cellList[lastIndex].m_Transform.anchoredPosition.x + _cellList[lastIndex].m_Transform.sizeDelta.x + END_MARGIN, this[RT.container].sizeDelta.y);

				m_ScrollRect.horizontal = true;
				m_ScrollRect.vertical = false;

				this[RT.container].anchoredPosition = Vector2.zero;

				// The list starts at its left end, so only the right cover shows until
				// OnScrollEventForCover updates them.
				this[IMG.Cover_L].enabled = false;
				this[IMG.Cover_R].enabled = true;
			}
			else
			{
				for(int i = 1; i < _cellList.Length; i++)
				{
					_cellList[i].m_Transform.SetParent(this[RT.container]);
					_cellList[i].m_Transform.localScale = Vector3.one;

					// Portrait builds a grid. After the event cell, or after a cell not at x 0,
					// the next cell starts a new row at x 0 below it. Otherwise it sits beside the
					// previous cell on the same row. Example: an event cell 150 high, then cells w
					// wide and 100 high, land at (0,-150), (w,-150) and (0,-250).
					if(_cellList[i - 1] is CellCrossPromotionInfoEvent || _cellList[i-1].m_Transform.anchoredPosition.x != 0 )
					{
						_cellList[i].m_Transform.anchoredPosition = new Vector2(0, _cellList[i-1].m_Transform.anchoredPosition.y - _cellList[i-1].m_Transform.sizeDelta.y );
					}
					else
					{
						_cellList[i].m_Transform.anchoredPosition = new Vector2(_cellList[i-1].m_Transform.anchoredPosition.x + _cellList[i-1].m_Transform.sizeDelta.x, 
								                                                    _cellList[i-1].m_Transform.anchoredPosition.y );
					}
				}

				// Rows grow downward with negative y, so the height is the negated last y plus the
				// last cell's height plus the margin. In the example above: 250 + 100 + 10 = 360.
				this[RT.container].sizeDelta = new Vector2(this[RT.container].sizeDelta.x, -_cellList[lastIndex].m_Transform.anchoredPosition.y + _cellList[lastIndex].m_Transform.sizeDelta.y + END_MARGIN);
				
				m_ScrollRect.horizontal = false;
				m_ScrollRect.vertical = true;

				this[RT.container].anchoredPosition = Vector2.zero;

				// The list starts at its top, so only the bottom cover shows.
				this[IMG.Cover_T].enabled = false;
				this[IMG.Cover_B].enabled = true;
			}
		}

		/// <summary>
		/// Portrait only. It sets the popup to 480x800 and places the direct children whose names
		/// match the table. Children that are not listed are untouched, and a repeated name would
		/// make layoutByName.Add throw.
		/// </summary>
		private void SetObjectPosition()
		{
			if(!_isVerticalMode)
				return;

			this[IMG.wood_pattern_2].enabled = true;
			
			m_Transform.sizeDelta = new Vector2(480,800);
			
			JSONArray layouts = JSON.Parse("[ {\"name\":\"IMG_wood_pattern_1\", \"x\":\"-5\", \"y\":\"119\", \"w\":\"412\", \"h\":\"364\"}, {\"name\":\"IMG_wood_pattern_2\", \"x\":\"-5\", \"y\":\"-142\", \"w\":\"412\", \"h\":\"364\"}, {\"name\":\"bg_frame\", \"x\":\"-5\", \"y\":\"-10\", \"w\":\"425\", \"h\":\"650\"}, {\"name\":\"title\", \"x\":\"2\", \"y\":\"296\", \"w\":\"85.5\", \"h\":\"301.5\"}, {\"name\":\"brown_bg_round\", \"x\":\"-3\", \"y\":\"-280\", \"w\":\"385\", \"h\":\"40\"}, {\"name\":\"ico_!\", \"x\":\"-178.1\", \"y\":\"-281.3\", \"w\":\"17.5\", \"h\":\"19\"}, {\"name\":\"BTN_help\", \"x\":\"146.3\", \"y\":\"-281.6\", \"w\":\"65.5\", \"h\":\"31.5\"}, {\"name\":\"BTN_close\", \"x\":\"205\", \"y\":\"302\", \"w\":\"50\", \"h\":\"53\"}, {\"name\":\"SR_brown_bg\", \"x\":\"-5\", \"y\":\"8\", \"w\":\"380\", \"h\":\"490\"}, {\"name\":\"TXT_help_label\", \"x\":\"-32.6\", \"y\":\"-281\", \"w\":\"258\", \"h\":\"35\"}, {\"name\":\"BTN_helpClose\", \"x\":\"-5\", \"y\":\"-185\", \"w\":\"395\", \"h\":\"160\"} ]") as JSONArray;
			
			Dictionary<string, JSONClass> layoutByName = new Dictionary<string, JSONClass>();
			JSONClass layout = null;
			for(int i = 0; i < layouts.Count; i++)
			{
				layout = layouts[i] as JSONClass;
				layoutByName.Add(layout["name"].Value, layout);
			}
			
			// Only direct children are visited, and the foreach casts each one to RectTransform.
			foreach(RectTransform child in m_Transform)
			{
				if( !layoutByName.ContainsKey(child.name))
					continue;
				
				layout = layoutByName[child.name];
				
				child.anchoredPosition = new Vector2(layout["x"].AsFloat, layout["y"].AsFloat);
				child.sizeDelta = new Vector2(layout["w"].AsFloat, layout["h"].AsFloat);
			}
			
			layoutByName.Clear();
			layoutByName = null;
			layouts = null;
    	}

		/// <summary>
		/// Takes normalized scroll positions, where Unity's ScrollRect uses 1 for the top and 0 for
		/// the bottom or the left. A cover shows on each side that still has content to scroll to.
		/// The vertical ends allow a small tolerance, while the horizontal ends compare exactly.
		/// </summary>
		public void OnScrollEventForCover(Vector2 scrollProgress)
		{
			if(_isVerticalMode)
			{
				if(scrollProgress.y <= 0.0001f)
				{
					this[IMG.Cover_T].enabled = true;
					this[IMG.Cover_B].enabled = false;
				}
				else if(scrollProgress.y >= 0.9999f)
				{
					this[IMG.Cover_T].enabled = false;
					this[IMG.Cover_B].enabled = true;
				}
				else
				{
					this[IMG.Cover_T].enabled = true;
					this[IMG.Cover_B].enabled = true;
				}
			}
			else
			{
				if(scrollProgress.x <= 0)
				{
					this[IMG.Cover_L].enabled = false;
					this[IMG.Cover_R].enabled = true;
				}
				else if(scrollProgress.x >= 1)
				{
					this[IMG.Cover_L].enabled = true;
					this[IMG.Cover_R].enabled = false;
				}
				else
				{
					this[IMG.Cover_L].enabled = true;
					this[IMG.Cover_R].enabled = true;
				}
			}
		}

		/// <summary>
		/// Releases the cells without destroying their objects. CreateSlots destroys the non-prefab
		/// cells when it rebuilds.
		/// </summary>
		private void Dispose()
		{
			if(_cellList != null)
			{
				for(int i = 0; i < _cellList.Length; i++)
				{
					if(_cellList[i].index == -1) // prefab
						continue;
					
					_cellList[i].Dispose();
				}
			}
		}
	}
}
