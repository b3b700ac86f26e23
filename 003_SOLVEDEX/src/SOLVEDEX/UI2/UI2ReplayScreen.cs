/*
 * Drives the controls of a ReplayPlayer: play/pause, speed, followed seat and close. Each frame it
 * sizes the command panel to the screen width and rebuilds labels and button states only when the
 * elapsed second, seat, play state, speed or reader state changed; Init and Bind force one
 * rebuild. The reader is closed whenever the screen closes, is cleaned up or is disabled.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using SOLVEDEX.Replays;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// The replay player.
    /// </summary>
    public sealed class UI2ReplayScreen : UI2MenuBase
    {
        public const string CatalogName = "UI2ReplayPlayer";

        public ReplayPlayer reader;

        public UI2ButtonStyle play;
        public UI2ButtonStyle speed;
        public UI2ButtonStyle follow;
        public UI2ButtonStyle close;
        public TMP_Text stateText;
        public RectTransform commandPanel;

        /// <summary>
        /// Speeds stepped through in order by the speed button.
        /// </summary>
        readonly double[] rates = { 0.25d, 0.5d, 1d, 2d };

        bool wired;
        /// <summary>
        /// These last-seen values let FitCommands and Refresh skip work when nothing changed; -1
        /// forces the first pass.
        /// </summary>
        float lastWidth = -1f;
        int lastSecond = -1;
        int lastSeat = -1;
        string lastState;
        bool lastPlaying;
        double lastSpeed;

        protected override void OnSetup()
        {
            base.OnSetup();
            Wire();
        }

        public override void Init()
        {
            base.Init();
            Wire();
            Refresh(true);
        }

        public void Bind(ReplayPlayer value)
        {
            reader = value;
            Wire();
            Refresh(true);
        }

        void Wire()
        {
            if (wired)
            {
                return;
            }
            wired = true;
            if (play != null)
            {
                Lier(play.GetComponent<Button>(), () => reader?.TogglePlay());
            }
            if (speed != null)
            {
                Lier(speed.GetComponent<Button>(), CycleSpeed);
            }
            if (follow != null)
            {
                Lier(follow.GetComponent<Button>(), CycleSeat);
            }
            if (close != null)
            {
                Lier(close.GetComponent<Button>(), Close);
            }
        }

        void CycleSpeed()
        {
            if (reader?.Clock == null)
            {
                return;
            }
            // A speed not in the list gives index -1 and so restarts at 0.25; from 2, index 3
            // wraps back to 0.25 as well.
            int index = System.Array.IndexOf(rates, reader.Clock.Speed);
            reader.SetSpeed(rates[(index + 1) % rates.Length]);
        }

        void CycleSeat()
        {
            if (reader?.Clock == null || reader.SeatNames == null)
            {
                return;
            }
            // Advances to the next seat and wraps to seat 0 after the last one.
            reader.Follow((reader.Clock.FollowedSeat + 1) % reader.SeatNames.Length);
        }

        public void Close()
        {
            reader?.Close();
            // Goes through the menu stack when a UIManager exists and this screen is on top;
            // otherwise the object is simply deactivated.
            if (Singleton<UIManager>.InstanceExists && IsTopMenu())
            {
                UI2Menus.CloseTop();
            }
            else
            {
                gameObject.SetActive(false);
            }
        }

        public override void Cleanup()
        {
            reader?.Close();
            base.Cleanup();
        }

        protected override void OnDisable()
        {
            // Closing here means that deactivating the screen by any path also stops the reader.
            reader?.Close();
            base.OnDisable();
        }

        void Update()
        {
            FitCommands();
            Refresh(false);
            if (IsOpen && IsTopMenu() && UI2MenuBase.ReadCancelDown())
            {
                Close();
            }
        }

        void FitCommands()
        {
            if (commandPanel == null)
            {
                return;
            }
            // Panel width is the screen rect minus a 64 margin, capped at 1536; below the cap the
            // panel is compact, 144 high instead of 192.
            float width = Mathf.Min(1536f, ((RectTransform)transform).rect.width - 64f);
            if (width <= 0f || Mathf.Approximately(width, lastWidth))
            {
                return;
            }
            lastWidth = width;
            bool compact = width < 1536f;
            float height = compact ? 144f : 192f;
            commandPanel.sizeDelta = new Vector2(width, height);
            // Its centre sits 32 plus half its height above the anchor: 128 at full size, 104 when
            // compact.
            commandPanel.anchoredPosition = new Vector2(0f, 32f + height / 2f);
            // Example at width 1536: inner = 1536 - 112 = 1424 and unit = 1424 / 1336; the widths
            // 3×264 + 544 add up to 1336 units, exactly inner. With three 16 gaps the row is 1472
            // wide, and the cursor starts at -736, so the row is centred.
            float inner = width - 64f - 48f;
            float unit = inner / 1336f;
            float cursor = -(inner + 48f) / 2f;
            UI2ButtonStyle[] buttons = { play, speed, follow, close };
            for (int i = 0; i < buttons.Length; i++)
            {
                float buttonWidth = (i == 2 ? 544f : 264f) * unit;
                RectTransform rect = (RectTransform)buttons[i].transform;
                rect.sizeDelta = new Vector2(buttonWidth, rect.sizeDelta.y);
                rect.anchoredPosition = new Vector2(cursor + buttonWidth / 2f, compact ? -24f : -36f);
                cursor += buttonWidth + 16f;
            }
            if (stateText != null)
            {
                stateText.rectTransform.sizeDelta = new Vector2(width - 32f, 48f);
                stateText.rectTransform.anchoredPosition = new Vector2(0f, compact ? 40f : 48f);
            }
        }

        void Refresh(bool force)
        {
            string state = reader != null ? reader.State : "closed";
            ReplayClock clock = reader != null ? reader.Clock : null;
            // Truncated to whole seconds, so the labels change at most once per replay second.
            int second = clock != null ? (int)clock.ElapsedSeconds : 0;
            int seat = clock != null ? clock.FollowedSeat : -1;
            bool playing = clock != null && clock.Playing;
            double speed = clock != null ? clock.Speed : 1d;
            if (!force && second == lastSecond && seat == lastSeat && state == lastState
                && playing == lastPlaying && speed == lastSpeed)
            {
                return;
            }
            lastSecond = second;
            lastSeat = seat;
            lastState = state;
            lastPlaying = playing;
            lastSpeed = speed;
            string language = UI2Strings.CurrentLanguageCode();
            SetLabel(play, Text(playing ? "ui2_replay_pause" : "ui2_replay_play", language));
            SetLabel(this.speed, Text("ui2_replay_speed", language) + " " + speed.ToString("0.##", CultureInfo.InvariantCulture) + "×");
            // Seat -1, meaning no clock, shows a dash.
            string followed = seat >= 0 && reader.SeatNames != null ? reader.SeatNames[seat] : "—";
            SetLabel(follow, Text("ui2_replay_follow", language) + " " + followed);
            SetLabel(close, Text("ui2_replay_close", language));
            bool ready = state == "ready";
            if (play != null)
            {
                play.GetComponent<Button>().interactable = ready && !clock.Ended;
            }
            if (this.speed != null)
            {
                this.speed.GetComponent<Button>().interactable = ready;
            }
            if (follow != null)
            {
                follow.GetComponent<Button>().interactable = ready;
            }
            if (stateText != null)
            {
                // Rich text is off so seat names and texts are drawn literally.
                stateText.richText = false;
                // When ready, the line shows the title, the elapsed time as mm:ss (125 s shows
                // 02:05) and an ended marker; any other state shows loading or unavailable.
                stateText.text = ready
                    ? Text("ui2_replay_title", language) + " · " + (second / 60).ToString("00") + ":" + (second % 60).ToString("00")
                      + (clock.Ended ? " · " + Text("ui2_replay_ended", language) : string.Empty)
                    : Text(state == "loading" ? "ui2_replay_loading" : "ui2_replay_unavailable", language);
            }
        }

        /// <summary>Shows an emote of the replay on the state line.</summary>
        public void ShowEmote(int seat, string key)
        {
            if (stateText != null && reader != null && reader.SeatNames != null)
            {
                // Overwrites the state line until the next Refresh that sees a change.
                stateText.text = reader.SeatNames[seat] + " · " + key;
            }
        }

        static string Text(string key, string language)
        {
            // The empty fallback means a missing key shows nothing.
            return UI2Strings.Resolve(key, language, string.Empty);
        }

        static void SetLabel(UI2ButtonStyle style, string value)
        {
            if (style == null)
            {
                return;
            }
            // Takes the first TMP text under the button, inactive ones included.
            TMP_Text label = style.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                label.richText = false;
                label.text = value;
            }
        }
    }
}
