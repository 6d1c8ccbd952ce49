/*
 * Tests for the save file format, the action queue, the singleton getter and the analytics
 * manager, each running in the scene that the PlayerScene base prepares. The save test writes one
 * record in binary form and one as plain JSON, and reads both back field by field. The action test
 * logs callback order while EngineHost steps frames, then shows that a paused GameClock holds a
 * coroutine's wait. The singleton test finds, creates, replaces and finally fails to pick an
 * ActionManager. The analytics test reads the sent event back from EngineHost.AnalyticsEvents.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Game.Analytics;
using Game.Analytics.Model;
using MelvaRex;
using MelvaRex.Utils;
using MelvaRex.Utils.Actions;
using MelvaRex.Utils.Actions.Impl;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// DataPath, which every save file below is placed under, is inherited from the PlayerScene
    /// base.
    /// </summary>
    public class CoreTests : PlayerScene
    {
        [Fact]
        public void SaveFormatReadsBackBothFormsAndRefusesADamagedFile()
        {
            // The collection initializer adds "key" to the inventory list the new object already
            // holds, so the read-back list must equal exactly that one element.
            var data = new SaveSlotData { storyLevelIndex = 4, totalScore = 321, inventory = { "key" } };
            string encoded = Path.Combine(DataPath, "encoded.dat");
            SaveFormat.Write(encoded, data);
            // SaveFormat.Write must produce the binary form, checked on the raw bytes rather than
            // through a read.
            Assert.True(BinaryJson.IsBinary(File.ReadAllBytes(encoded)));

            string plain = Path.Combine(DataPath, "plain.dat");
            // The plain file is Unity's pretty-printed JSON, so Read has to accept this second
            // form as well.
            File.WriteAllText(plain, JsonUtility.ToJson(data, true));

            foreach (string path in new[] { encoded, plain })
            {
                SaveSlotData back = SaveFormat.Read<SaveSlotData>(path);
                Assert.Equal(4, back.storyLevelIndex);
                Assert.Equal(321, back.totalScore);
                Assert.Equal(new[] { "key" }, back.inventory);
            }

            string damaged = Path.Combine(DataPath, "damaged.dat");
            // The asserts expect these bytes to be unreadable: IsReadable reports false and Read
            // returns null instead of throwing.
            File.WriteAllBytes(damaged, new byte[] { 0x50, 0x4B, 3, 4, 9, 9, 9 });
            Assert.False(SaveFormat.IsReadable(damaged));
            Assert.Null(SaveFormat.Read<SaveSlotData>(damaged));
        }

        [Fact]
        public void ActionsCompleteInOrderAndAPausedGameClockHoldsThem()
        {
            var log = new List<string>();
            ActionManager.Instance.AddSerialActions(
                new GameActionSimple(() => log.Add("a"), 0.5f, completed: () => log.Add("a done")),
                new GameActionSimple(() => log.Add("b")));
            ActionManager.Instance.AddParallelActions(
                new GameActionDelay(0.3f, completed: () => log.Add("slow")),
                new GameActionDelay(0.1f, completed: () => log.Add("fast")));
            // Empty containers complete at once and the queue goes on.
            ActionManager.Instance.AddParallelActions();
            ActionManager.Instance.AddSerialActions();
            ActionManager.Instance.AddAction(new GameActionSimple(() => log.Add("after")));

            // After 20 frames only a's start is expected; the next 60 frames give every timed
            // action, the longest being a's 0.5 s, time to finish.
            EngineHost.Step(20);
            Assert.Equal(new[] { "a" }, log);
            EngineHost.Step(60);
            // The container moves on before the action's own callback runs.
            Assert.Equal(new[] { "a", "b", "a done", "fast", "after", "slow" }, log);

            // The local iterator waits 0.5 game seconds; with the clock paused, 120 frames must
            // not complete it, while 40 frames after unpausing must.
            IEnumerator Wait() { yield return new WaitForGameSeconds(0.5f); }
            bool done = false;
            GameClock.SetPaused(true);
            ActionManager.Instance.AddAction(new GameActionCoroutine(Wait, completed: () => done = true));
            EngineHost.Step(120);
            Assert.False(done);
            GameClock.SetPaused(false);
            EngineHost.Step(40);
            Assert.True(done);
        }

        [Fact]
        public void SingletonFindsCreatesAndKeepsTheSceneObject()
        {
            // The getter has to return the manager that the scene already holds rather than making
            // another.
            ActionManager fromScene = Object.FindAnyObjectByType<ActionManager>();
            Assert.Same(fromScene, ActionManager.Instance);

            // DestroyImmediate removes the object at once, so the next Instance call cannot find
            // it and must create one under the expected name.
            Object.DestroyImmediate(fromScene.gameObject);
            ActionManager created = ActionManager.Instance;
            Assert.Equal("Singleton (ActionManager)", created.gameObject.name);

            // A scene object that turns up later replaces the one the getter made.
            var sceneObject = new GameObject("ActionManager").AddComponent<ActionManager>();
            Assert.Same(sceneObject, ActionManager.Instance);
            // One step lets the replaced object be destroyed; Unity's overloaded == reports a
            // destroyed object as null.
            EngineHost.Step();
            Assert.True(created == null);

            // Two scene objects (inactive, so neither has claimed the instance) are an error.
            var holder = new GameObject("Inactive");
            // Components added under an inactive parent do not run Awake, so both managers stay
            // unregistered until the getter searches.
            holder.SetActive(false);
            foreach (string name in new[] { "Second", "Third" })
            {
                var go = new GameObject(name);
                go.transform.SetParent(holder.transform);
                go.AddComponent<ActionManager>();
            }
            Object.DestroyImmediate(sceneObject.gameObject);
            // xUnit's Assert.Throws matches the exact type, so the getter must throw
            // System.Exception itself, not a subclass.
            Assert.Throws<System.Exception>(() => ActionManager.Instance);
        }

        [Fact]
        public void AnalyticsManagerInitialisesAndTracksThroughTheService()
        {
            AnalyticsManager manager = AnalyticsManager.Instance;
            bool initialised = false;
            // The callback is expected to have run by the time Init returns.
            manager.Init("user-1", () => initialised = true);
            Assert.True(initialised);
            Assert.True(manager.IsInit());

            // Single requires exactly one recorded event; the model's fourth argument, 4, must
            // arrive under the key "totalMatches".
            manager.Track(AnalyticsEvent.SESSION_START, new SessionStartDataModel(10, 20, 30, 4));
            var sent = EngineHost.AnalyticsEvents.Single();
            Assert.Equal("SESSION_START", sent.name);
            Assert.Equal(4, sent.data["totalMatches"]);
            Assert.Equal(1, manager.trackCounter);
        }
    }
}
