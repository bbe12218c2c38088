/*
 * Shows one selectable cell in a cross-promotion list: an info text, a banner, a reward icon with
 * its value, and a status overlay. SetInfo records the cell index and image URLs, sets the texts
 * and overlays for the given Status, then SetUrlImages requests the banner and reward images from
 * UrlImageLoader. Each callback applies its image only if the cell still exists and still wants
 * that URL; otherwise it hands the URL back to the pool. Tapping the collider button reports the
 * stored index through OnSelected, and Dispose returns both URLs. CellCrossPromotionInfoEvent
 * derives from this class and reuses its URL fields, index and Dispose.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

namespace CrossPromotion.UI
{
    public class CellCrossPromotionInfo : UIMono
    {
        private enum BTN
        {
            collider = 0,
            Max,
        }

        public enum Status
        {
            None = 0,
            Doing,
            Done,
        }

        public delegate void EVENT_CELL_SELECT(int idx);

        private enum RT
        {
            Max,
        }
        private enum TXT
        {
            confirm_label = 0,
            info,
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
            doing,
            bg,
            confirm,
            reward_icon,
            Max,
        }

        /// <summary>
        /// Protected so the event subclass can store its own URLs here and have this class's
        /// Dispose return them.
        /// </summary>
        protected string _bannerUrl = null;
        protected string _rewardIconUrl = null;

        /// <summary>
        /// The enums cast to array slots, for example IMG.reward_icon reads m_Img[4]; because these
        /// indexers are private, the subclass's own enums can map the same arrays differently.
        /// </summary>
        private Button this[BTN id] { get { return m_Btn[(int)id]; } }
        private Image this[IMG id] { get { return m_Img[(int)id]; } }
        private Text this[TXT id] { get { return m_Txt[(int)id]; } }
        private InputField this[IF id] { get { return m_If[(int)id]; } }
        private RectTransform this[RT id] { get { return m_Rt[(int)id]; } }


        public EVENT_CELL_SELECT OnSelected;
        /// <summary>
        /// Set by SetInfo and set to -1 by Reset; this is the value OnSelected passes on.
        /// </summary>
        public int index { get; protected set; }

        /// <summary>
        /// A fixed cell size of 185 by 225, which a derived cell may override.
        /// </summary>
        public virtual float width { get { return 185; } }
        public virtual float height { get { return 225; } }

        /// <summary>
        /// Unity also calls a MonoBehaviour's Reset method in the editor when the component is
        /// added or reset.
        /// </summary>
        public void Reset()
        {
            index = -1;
        }

        /// <summary>
        /// A null infoText, rewardValue or buttonLabel leaves the previous text in place, which
        /// matters when a cell is reused; of the three, only the info text's visibility follows its
        /// argument.
        /// </summary>
        public virtual void SetInfo(int idx, string bannerUrl, string rewardIcon, string infoText, string rewardValue, string buttonLabel, Status status)
        {
            index = idx;
            _rewardIconUrl = rewardIcon;
            _bannerUrl = bannerUrl;

            if (infoText != null) this[TXT.info].text = infoText;
            if (rewardValue != null) this[TXT.reward_label].text = rewardValue;
            if (buttonLabel != null) this[TXT.confirm_label].text = buttonLabel;

            //表示非表示の調整
            this[TXT.info].enabled = infoText != null;

            // Done shows the confirm overlay and hides the reward, and clearing _rewardIconUrl
            // makes SetUrlImages skip the reward load, so Dispose then returns only the banner
            // URL. A Status value outside these three cases leaves every overlay as it was.
            switch (status)
            {
                case Status.None:
                    {
                        this[IMG.confirm].enabled = false;
                        this[IMG.doing].enabled = false;
                        this[TXT.confirm_label].enabled = false;
                    }
                    break;
                case Status.Doing:
                    {
                        this[IMG.confirm].enabled = false;
                        this[IMG.doing].enabled = true;
                        this[TXT.confirm_label].enabled = false;
                    }
                    break;
                case Status.Done:
                    {
                        this[IMG.confirm].enabled = true;
                        this[IMG.doing].enabled = false;
                        this[TXT.confirm_label].enabled = true;

                        this[TXT.reward_label].enabled = false;
                        this[IMG.reward_icon].enabled = false;

                        _rewardIconUrl = null;
                    }
                    break;
            }

            SetUrlImages();
        }

        private void SetUrlImages()
        {
            if (!Util.IsNullOrEmpty(_rewardIconUrl))
            {
                // While the reward image loads, the confirm overlay, icon and value label are all
                // hidden; the callback turns all three on together, confirm included, whatever
                // status SetInfo applied.
                this[IMG.confirm].enabled = this[IMG.reward_icon].enabled = this[TXT.reward_label].enabled = false;
                UrlImageLoader.it.GetImage(_rewardIconUrl,
                    delegate(String url, Texture2D tex)
                    {
                        // The check _rewardIconUrl != url catches a cell that was rebound to
                        // another reward, or set to Done, before this load finished.
                        if (this == null || _rewardIconUrl != url || tex == null || (this[IMG.reward_icon] == null) )
                        {
                            //破棄されていたら参照をもっている可能性があるので返却しておく
                            UrlImageLoader.it.ReturnToPool( url );
                            return;
                        }

                        this[IMG.confirm].enabled = this[IMG.reward_icon].enabled = this[TXT.reward_label].enabled = true;
                        // Sprite.Create makes a new sprite from the whole texture, with its pivot
                        // at the bottom-left corner (Vector2.zero).
                        this[IMG.reward_icon].sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), Vector2.zero);
                    },
                    //キャッシュしない設定（Bannerはキャッシュ容量が多くなりがちなので）
                    false
                );
            }

            if(!Util.IsNullOrEmpty( _bannerUrl ))
            {
                // The banner stays hidden until its image arrives; with an empty URL the banner
                // keeps whatever state it had before.
                this[IMG.banner].enabled = false;
                //文字列がついていたら、データの要求を行う
                UrlImageLoader.it.GetImage(_bannerUrl,
                    //取得が完了したら呼び出されるメソッドを登録
                    delegate (String url, Texture2D tex)
                    {
                        //取得処理終了後、自分自身がもう無くなっている場合か、取得したUrlが異なっている場合は発生しない
                        //もしくは取得に失敗していたら発生しない
                        //もしくは取得したUrlを表示するGameObjectを非表示にしていた場合もnull
                        if (this == null || _bannerUrl != url || tex == null || (this[IMG.banner] == null) )
                        {
                            //Poolに入っていたら返却しておく
                            UrlImageLoader.it.ReturnToPool( url );
                            return;
                        }

                        this[IMG.banner].enabled = true;
                        this[IMG.banner].sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), Vector2.zero);
                    },
                    //キャッシュしない設定（Bannerはキャッシュ容量が多くなりがちなので）
                    false
                );
            }
        }

        public override void OnButtonEvent(int buttonId)
        {
            base.OnButtonEvent(buttonId);

            switch ((BTN)buttonId)
            {
                case BTN.collider:
                    if (OnSelected != null)
                    {
                        // After Reset this reports -1.
                        OnSelected(index);
                    }
                    break;
            }
        }

        /// <summary>
        /// _rewardIconUrl is already null after a Done status, so in that case only the banner URL
        /// is really returned.
        /// </summary>
        public virtual void Dispose()
        {
            //破棄時、保持していたイメージのPoolへの返却を行う
            UrlImageLoader.it.ReturnToPool( _bannerUrl );
            UrlImageLoader.it.ReturnToPool( _rewardIconUrl );
        }
    }
}
