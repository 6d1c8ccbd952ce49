/*
 * Tests UI components by building them under a Canvas, advancing the engine with EngineHost.Step
 * and checking state at set frame counts. The dialog test also clicks buttons through
 * EngineHost.Click. The cases cover when a yes/no dialog accepts clicks and which callbacks it
 * runs, the timing of overlay fades and one fade replacing another, per-character wave motion, and
 * slide-in and slide-out positions.
 */
using System.Collections.Generic;
using MelvaRex.UI.Dialog;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class UiTests : PlayerScene
    {
        /// <summary>
        /// Passing typeof(RectTransform) to the constructor makes the cast on transform valid.
        /// SetParent with false keeps the local size and position instead of the world position,
        /// and a null parent makes a root object.
        /// </summary>
        private static RectTransform Ui(string name, Transform parent, Vector2 size)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rt.SetParent(parent, false);
            rt.sizeDelta = size;
            return rt;
        }

        private static RectTransform NewCanvas()
        {
            // Anchors stretched from 0 to 1 with a zero sizeDelta make the rect match its parent's
            // size.
            RectTransform canvas = Ui("Canvas", null, Vector2.zero);
            canvas.anchorMin = Vector2.zero;
            canvas.anchorMax = Vector2.one;
            canvas.gameObject.AddComponent<Canvas>();
            return canvas;
        }

        [Fact]
        public void DialogManagerShowsAYesNoDialogFromItsPrefabAndEachAnswerRunsItsCallbackAndCloses()
        {
            SetStartAside();
            var answers = new List<bool>();
            // Runs the same flow for each button. The order matters: "button" must answer true and
            // "buttonNo" false, which the final assertion checks.
            foreach (string answer in new[] { "button", "buttonNo" })
            {
                DialogManager.Instance.ShowSystemYesNoDialog("Sure?", "Yes", "No", answers.Add);
                var dialog = Assert.IsType<SystemDialogYesNoPopup>(DialogManager.Instance.GetCurrentDialog());
                GameObject button = dialog.transform.Find("Panel/" + answer).gameObject;
                // The panel takes no clicks while it flies in.
                Assert.False(EngineHost.Click(button));
                // Waiting 30 steps lets the fly-in finish, so the next click is accepted.
                EngineHost.Step(30);
                Assert.True(EngineHost.Click(button));
                EngineHost.Step(30);
                // Unity overloads == so a destroyed object compares equal to null; Assert.Null
                // would only test the raw C# reference.
                Assert.True(dialog == null);
                Assert.Null(DialogManager.Instance.GetCurrentDialog());
            }
            Assert.Equal(new[] { true, false }, answers);
        }

        [Fact]
        public void TransitionOverlayCoversAndUncoversOverFramesAndALaterFadeReplacesThePendingOne()
        {
            var overlay = Ui("Overlay", NewCanvas(), Vector2.zero).gameObject.AddComponent<TransitionOverlay>();
            overlay.image = overlay.gameObject.AddComponent<Image>();
            var done = new List<string>();

            overlay.FadeOut(() => done.Add("covered"));
            EngineHost.Step(15);
            // 15 steps leaves the alpha near half, so the fade is still running and no callback
            // has run yet.
            Assert.InRange(overlay.image.color.a, 0.4f, 0.6f);
            Assert.Empty(done);
            EngineHost.Step(20);
            Assert.Equal(new[] { "covered" }, done);
            Assert.Equal(1f, overlay.image.color.a);

            // This callback must never run, because the second FadeIn ten steps later replaces the
            // pending fade.
            overlay.FadeIn(() => done.Add("never"));
            EngineHost.Step(10);
            overlay.FadeIn(() => done.Add("uncovered"));
            EngineHost.Step(15);
            Assert.True(overlay.gameObject.activeSelf);
            EngineHost.Step(20);
            Assert.Equal(new[] { "covered", "uncovered" }, done);
            Assert.Equal(0f, overlay.image.color.a);
            Assert.False(overlay.gameObject.activeSelf);
        }

        [Fact]
        public void WaveTextMovesEachCharacterOnItsOwnPhaseOverFrames()
        {
            RectTransform rt = Ui("Banner", NewCanvas(), new Vector2(100f, 40f));
            var text = rt.gameObject.AddComponent<TextMeshProUGUI>();
            text.text = "WAVE";
            rt.gameObject.AddComponent<WaveText>();
            // The vertex array is read again on every frame, so a copy keeps the starting
            // positions for comparison.
            Vector3[] baseline = (Vector3[])text.textInfo.meshInfo[0].vertices.Clone();

            var first = new List<float>();
            var second = new List<float>();
            for (int frame = 0; frame < 8; frame++)
            {
                EngineHost.Step(1);
                Vector3[] v = text.textInfo.meshInfo[0].vertices;
                // The four corners of a character move together.
                Assert.Equal(v[0].y - baseline[0].y, v[2].y - baseline[2].y, 3);
                first.Add(v[0].y - baseline[0].y);
                // With four vertices per character, v[4] is the first corner of the second
                // character.
                second.Add(v[4].y - baseline[4].y);
            }
            Assert.NotEqual(first[0], first[7]);
            // Different sequences show the two characters move on different phases.
            Assert.NotEqual(first, second);
        }

        [Fact]
        public void EntranceEffectSlidesInToItsRestAndOutToItsEntrySide()
        {
            RectTransform rt = Ui("Logo", NewCanvas(), new Vector2(300f, 100f));
            rt.anchoredPosition = new Vector2(100f, 50f);
            var effect = rt.gameObject.AddComponent<EntranceEffect>();
            effect.Configure(EntranceEffect.SlideFrom.Left, 900f, 0.45f);
            effect.SnapToEntryStart();
            // Sliding from the left by 900 from x = 100 gives a start of 100 − 900 = −800, and y
            // stays at 50.
            Assert.Equal(new Vector2(-800f, 50f), rt.anchoredPosition);

            effect.StartCoroutine(effect.PlayIn(1.5f));
            EngineHost.Step(9);
            // After 9 steps x must lie strictly between the start and the rest position.
            Assert.InRange(rt.anchoredPosition.x, -799f, 99f);
            EngineHost.Step(10);
            Assert.Equal(new Vector2(100f, 50f), rt.anchoredPosition);
            Assert.Equal(Vector3.zero, effect.OffsetFromRest);

            effect.StartCoroutine(effect.PlayOut());
            EngineHost.Step(30);
            Assert.Equal(new Vector2(-800f, 50f), rt.anchoredPosition);
            Assert.False(rt.gameObject.activeSelf);
        }
    }
}
