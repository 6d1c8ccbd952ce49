/*
 * Exercises KeyBinds, imported statically, through keyboard, mouse and gamepad controls simulated
 * by EngineHost. Each check presses or releases a control, steps a frame, and then reads the
 * binding queries, so every read sees the state of a finished frame. The tests cover the
 * difference between a press frame and a hold, repeat timing, rebinding and its conflict rules,
 * clearing slots and restoring defaults, and the codes that mouse and pad bindings encode to.
 * Bindings changed by one test are not reset here.
 */
using System.Collections.Generic;
using System.Linq;
using MelvaRex.Controls;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Xunit;
using static MelvaRex.Controls.KeyBinds;

namespace Game.Tests
{
    public partial class InputTests
    {
        /// <summary>
        /// The keyboard-and-mouse scheme, used as the first argument of Set, Get, ClearSlot and
        /// FindConflict.
        /// </summary>
        private const InputScheme Keys = InputScheme.KeyboardMouse;

        /// <summary>
        /// Release happens after the step, so the press shows on that frame, and a WasPressed read
        /// straight after Tap still reports it because no further frame has run.
        /// </summary>
        private static void Tap(ButtonControl button)
        {
            EngineHost.PressButton(button);
            EngineHost.Step();
            EngineHost.ReleaseButton(button);
        }

        [Fact]
        public void DefaultBindingsFireOnThePressFrameOnlyAndHoldWhileDown()
        {
            // A menu action on its first key, a game action on its second, a pad default.
            Gamepad pad = EngineHost.ConnectGamepad();
            // The controls and the actions are matched by index: Enter to MenuConfirm, W to
            // GameUp, and the pad's east button to MenuCancel.
            var down = new[] { Keyboard.current.enterKey, Keyboard.current[Key.W], pad.buttonEast };
            var actions = new[] { InputActionId.MenuConfirm, InputActionId.GameUp, InputActionId.MenuCancel };
            foreach (ButtonControl button in down) EngineHost.PressButton(button);
            EngineHost.Step();
            Assert.All(actions, a => Assert.True(WasPressed(a)));
            // GameDown is read in the Game context and must stay false while the Game context's W
            // is held.
            Assert.False(WasPressed(InputActionId.GameDown, InputContext.Game));

            // On the second frame with the same controls still down, every press-frame read turns
            // false while every held read stays true.
            EngineHost.Step();
            Assert.All(actions, a => Assert.False(WasPressed(a)));
            Assert.All(actions, a => Assert.True(IsHeld(a)));

            foreach (ButtonControl button in down) EngineHost.ReleaseButton(button);
            EngineHost.Step();
            Assert.All(actions, a => Assert.False(IsHeld(a)));

            // Enter also answers to numpad Enter; Cancel's second slot is the right mouse button.
            Tap(Keyboard.current.numpadEnterKey);
            Assert.True(WasPressed(InputActionId.MenuConfirm));
            Tap(Mouse.current.rightButton);
            Assert.True(WasPressed(InputActionId.MenuCancel));
            // Only the mouse pressed Cancel, so the query that ignores the gate reports a
            // mouse-only source.
            Assert.Equal(PressSource.MouseOnly, WhoPressedIgnoringGate(InputActionId.MenuCancel));
        }

        [Fact]
        public void WasPressedOrRepeatedRepeatsAfterItsDelayWhileHeld()
        {
            // The key stays down for all 60 frames. fired records each frame where the action
            // fires, and the assertions need at least three entries.
            EngineHost.PressKey(Key.DownArrow);
            var fired = new List<int>();
            for (int frame = 0; frame < 60; frame++)
            {
                EngineHost.Step();
                if (WasPressedOrRepeated(InputActionId.MenuDown)) fired.Add(frame);
            }
            float frameSeconds = EngineHost.FrameSeconds;
            Assert.Equal(0, fired[0]);
            // For example, if RepeatDelay were 0.5 s with 0.02 s frames, the second fire would
            // have to fall on frame 25 or 26, that is 0.50 s or 0.52 s.
            Assert.InRange(fired[1] * frameSeconds, RepeatDelay, RepeatDelay + frameSeconds);
            Assert.InRange((fired[2] - fired[1]) * frameSeconds, RepeatInterval, RepeatInterval + frameSeconds);

            // Released, it stops; pressed again, it fires at once.
            EngineHost.ReleaseKey(Key.DownArrow);
            EngineHost.Step();
            // One frame after release nothing fires, and a fresh tap fires at once without waiting
            // out the delay again.
            Assert.False(WasPressedOrRepeated(InputActionId.MenuDown));
            Tap(Keyboard.current.downArrowKey);
            Assert.True(WasPressedOrRepeated(InputActionId.MenuDown));
        }

        [Fact]
        public void SetMovesAnActionAndFindConflictGuardsItsScope()
        {
            Assert.True(Set(Keys, InputActionId.GameUltimate, 1, (int)Key.G));
            Assert.Equal((int)Key.G, Get(Keys, InputActionId.GameUltimate, 1));
            // After the move, U, the slot's old key, no longer triggers the action, while G does.
            Tap(Keyboard.current[Key.U]);
            Assert.False(WasPressed(InputActionId.GameUltimate, InputContext.Game));
            Tap(Keyboard.current[Key.G]);
            Assert.True(WasPressed(InputActionId.GameUltimate, InputContext.Game));

            // Q is the menu's previous tab: another menu action may not take it, a game action
            // may, and a Menu/Game pair shares its keys; Cancel shares with nothing else.
            Assert.Equal(InputActionId.MenuTabPrev, FindConflict(Keys, InputActionId.MenuDelete, (int)Key.Q));
            // A refused Set returns false and leaves the slot on its old key, Delete.
            Assert.False(Set(Keys, InputActionId.MenuDelete, 1, (int)Key.Q));
            Assert.Equal((int)Key.Delete, Get(Keys, InputActionId.MenuDelete, 1));
            Assert.Null(FindConflict(Keys, InputActionId.GameHistory, (int)Key.Q));
            Assert.Null(FindConflict(Keys, InputActionId.MenuUp, (int)Key.W));
            Assert.Equal(InputActionId.MenuCancel, FindConflict(Keys, InputActionId.GameHistory, (int)Key.Escape));
        }

        [Fact]
        public void ClearedSlotsStayEmptyUnsetOnesFallBackAndResetAllRestoresDefaults()
        {
            // Clearing slot 1 removes Enter, but Space, still bound in another slot, keeps firing
            // Confirm.
            ClearSlot(Keys, InputActionId.MenuConfirm, 1);
            Assert.Equal(EmptyBinding, Get(Keys, InputActionId.MenuConfirm, 1));
            Tap(Keyboard.current.enterKey);
            Assert.False(WasPressed(InputActionId.MenuConfirm));
            Tap(Keyboard.current.spaceKey);
            Assert.True(WasPressed(InputActionId.MenuConfirm));

            // -1 and 0 mean "use the default".
            Set(Keys, InputActionId.MenuConfirm, 1, -1);
            Assert.Equal((int)Key.Enter, Get(Keys, InputActionId.MenuConfirm, 1));
            // Clearing first and then setting 0 must give back the default, so 0 undoes a clear
            // just as -1 does.
            ClearSlot(InputScheme.Gamepad, InputActionId.GameConfirm, 2);
            Set(InputScheme.Gamepad, InputActionId.GameConfirm, 2, 0);
            Assert.Equal(Default(InputScheme.Gamepad, InputActionId.GameConfirm, 2), Get(InputScheme.Gamepad, InputActionId.GameConfirm, 2));

            Set(Keys, InputActionId.GameUltimate, 1, (int)Key.G);
            ClearSlot(Keys, InputActionId.GameCancel, 2);
            ClearSlot(InputScheme.Gamepad, InputActionId.MenuUp, 1);
            // The changes just above touch both schemes. The loops then compare every slot of
            // every action in both schemes with its default.
            ResetAll();
            foreach (InputScheme scheme in new[] { Keys, InputScheme.Gamepad })
                foreach (InputActionId action in System.Enum.GetValues(typeof(InputActionId)))
                    for (int slot = 1; slot <= SlotCount; slot++)
                        Assert.Equal(Default(scheme, action, slot), Get(scheme, action, slot));
        }

        /// <summary>
        /// Key codes are positive, so a value counts as a key when it is greater than zero; each
        /// encoded mouse or pad code and the empty value must satisfy exactly one of the four
        /// predicates.
        /// </summary>
        [Fact]
        public void MouseAndPadEncodingsRoundTripToTheirControls()
        {
            // The three spaces and the empty slot do not overlap.
            foreach (int value in new[] { (int)Key.A, EncodeMouse(0), EncodeMouse(2), EncodePad(0), EncodePad(PadControlCount - 1), EmptyBinding })
                Assert.Equal(1, new[] { value > 0, IsMouse(value), IsPad(value), IsEmpty(value) }.Count(b => b));

            ButtonControl[] mouseButtons = { Mouse.current.leftButton, Mouse.current.rightButton, Mouse.current.middleButton };
            for (int b = 0; b < mouseButtons.Length; b++)
            {
                EngineHost.PressButton(mouseButtons[b]);
                EngineHost.Step();
                // Only the code of the button being held reads as held; the indexes 0, 1 and 2
                // correspond to left, right and middle.
                Assert.Equal(new[] { b == 0, b == 1, b == 2 }, Enumerable.Range(0, 3).Select(i => IsBindingHeld(EncodeMouse(i))));
                EngineHost.ReleaseButton(mouseButtons[b]);
            }
            Assert.Equal(new[] { "MOUSE LEFT", "MOUSE RIGHT", "MOUSE MIDDLE" }, Enumerable.Range(0, 3).Select(i => RawLabel(EncodeMouse(i))));

            // Each pad control, as the rebinding reads it, encodes to its own code, and that code
            // reads the same control back.
            Gamepad pad = EngineHost.ConnectGamepad("Xbox Wireless Controller", "Microsoft");
            // Each entry holds a press action and a release action, in the order of the pad codes.
            // Fourteen buttons plus four stick directions give 18 entries, which must equal
            // PadControlCount.
            var press = new List<(System.Action down, System.Action up)>();
            foreach (ButtonControl button in new[]
            {
                pad.buttonSouth, pad.buttonEast, pad.buttonWest, pad.buttonNorth,
                pad.dpad.up, pad.dpad.down, pad.dpad.left, pad.dpad.right,
                pad.leftShoulder, pad.rightShoulder, pad.leftTrigger, pad.rightTrigger,
                pad.startButton, pad.selectButton,
            })
                press.Add((() => EngineHost.PressButton(button), () => EngineHost.ReleaseButton(button)));
            foreach (Vector2 direction in new[] { Vector2.up, Vector2.down, Vector2.left, Vector2.right })
                press.Add((() => EngineHost.SetStick(pad.leftStick, direction), () => EngineHost.SetStick(pad.leftStick, Vector2.zero)));
            Assert.Equal(PadControlCount, press.Count);

            for (int i = 0; i < press.Count; i++)
            {
                press[i].down();
                EngineHost.Step();
                // The i-th control, read the way rebinding reads it, must encode to EncodePad(i)
                // and be held until it is released.
                int code = ReadPressedPadControl();
                Assert.Equal(EncodePad(i), code);
                Assert.True(IsBindingHeld(code));
                press[i].up();
                EngineHost.Step();
                Assert.False(IsBindingHeld(code));
            }
            // On this pad the labels expected for indexes 0, 3 and 12 (south, north and the start
            // button in the list above) are A, Y and MENU.
            Assert.Equal(new[] { "A", "Y", "MENU" }, new[] { 0, 3, 12 }.Select(i => RawLabel(EncodePad(i))));
        }
    }
}
