using UnityEngine;
using InputSystem = UnityEngine.InputSystem;

namespace MelvaRex.Controls
{
    // Ikonky stisknuteho ovladaciho prvku (D-pad, tlacitka, spousti, stred),
    // po jednom spritu na kazdy ovladac a zvlast v sade PlayStation, Xbox a Steam Deck.
    [CreateAssetMenu(fileName = "PadGlyphs", menuName = "MelvaRex/Ikonky ovladace")]
    public class PadGlyphSet : ScriptableObject
    {
        /// <summary>
        /// Each sprite array is created with this length, but the Inspector can resize it, so Get
        /// does not rely on it.
        /// </summary>
        public const int ControlCount = 18;

        [Tooltip("PlayStation (DualShock/DualSense) - 18 polozek ve stejnem poradi jako KeyBinds.PadControlNames.")]
        public Sprite[] playStation = new Sprite[ControlCount];

        [Tooltip("Xbox (a zaroven zalozni sada pro neznamy ovladac).")]
        public Sprite[] xbox = new Sprite[ControlCount];

        [Tooltip("Steam Deck.")]
        public Sprite[] steamDeck = new Sprite[ControlCount];

        /// <summary>
        /// PlayStation and Steam Deck use their own sets; every other pad kind falls back to the
        /// Xbox set. An index outside the chosen array, or a missing array, gives null instead of
        /// throwing.
        /// </summary>
        public Sprite Get(KeyBinds.PadKind kind, int controlIndex)
        {
            Sprite[] set = kind switch
            {
                KeyBinds.PadKind.PlayStation => playStation,
                KeyBinds.PadKind.SteamDeck => steamDeck,
                _ => xbox,
            };
            return set != null && controlIndex >= 0 && controlIndex < set.Length ? set[controlIndex] : null;
        }
    }

    /// <summary>
    /// Prejezd po dotykove plose ovladace - prvni dosavadni rozhrani mimo D-pad a osy.
    ///
    /// System dotykovou plochu vystavuje jen jako souradnice: kurzor se neposouva a list se bez kodu
    /// neproscolka. Surovy report plochu nese spolehlive, tady ho prectu z HID eventu a souradnice
    /// drzim mimo stav ovladace. Eventy z editorove aktualizace preskakuji.
    /// </summary>
    public static class PadTouchpad
    {
        public const float Width = 1920f;

        /// <summary>
        /// A report longer than this is read as Bluetooth, whose touch bytes sit BluetoothShift
        /// bytes later than over USB.
        /// </summary>
        private const int UsbReportSize = 64;
        private const int UsbFingerOffset = 35;
        private const int BluetoothShift = 2;

        /// <summary>
        /// Size 96 leaves room for the Bluetooth offsets. The USB and Bluetooth fields overlap on
        /// purpose, and only one of the two sets is read for a given report.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit, Size = 96)]
        private struct RawReport : InputSystem.LowLevel.IInputStateTypeInfo
        {
            [System.Runtime.InteropServices.FieldOffset(UsbFingerOffset)] public byte usbFinger;
            [System.Runtime.InteropServices.FieldOffset(UsbFingerOffset + 1)] public byte usb0;
            [System.Runtime.InteropServices.FieldOffset(UsbFingerOffset + 2)] public byte usb1;
            [System.Runtime.InteropServices.FieldOffset(UsbFingerOffset + 3)] public byte usb2;

            [System.Runtime.InteropServices.FieldOffset(UsbFingerOffset + BluetoothShift)] public byte btFinger;
            [System.Runtime.InteropServices.FieldOffset(UsbFingerOffset + BluetoothShift + 1)] public byte bt0;
            [System.Runtime.InteropServices.FieldOffset(UsbFingerOffset + BluetoothShift + 2)] public byte bt1;
            [System.Runtime.InteropServices.FieldOffset(UsbFingerOffset + BluetoothShift + 3)] public byte bt2;

            public InputSystem.Utilities.FourCC format => new InputSystem.Utilities.FourCC('D', '4', 'V', 'S');
        }

        /// <summary>
        /// This is the event size minus the raw report size, so subtracting it from sizeInBytes
        /// leaves the report length actually received.
        /// </summary>
        private static readonly int StateEventHeaderSize = InputSystem.LowLevel.StateEvent.GetEventSizeWithPayload<RawReport>()
            - System.Runtime.InteropServices.Marshal.SizeOf<RawReport>();

        private static bool s_hooked;
        private static bool s_touching;
        private static int s_touchId = -1;
        private static Vector2 s_last;
        private static Vector2 s_delta;

        /// <summary>
        /// Reading this property subscribes to input events on first use, just as ConsumeDelta
        /// does.
        /// </summary>
        public static bool Touching { get { Hook(); return s_touching; } }

        /// <summary>Pohyb po dotykove plose od posledniho volani.</summary>
        public static Vector2 ConsumeDelta()
        {
            // The accumulated movement is cleared on every read, so a second call in the same
            // frame returns zero.
            Hook();
            Vector2 movement = s_delta;
            s_delta = Vector2.zero;
            return movement;
        }

        private static void Hook()
        {
            if (s_hooked)
                return;

            s_hooked = true;
            InputSystem.InputSystem.onEvent += OnEvent;
        }

        private static void OnEvent(InputSystem.LowLevel.InputEventPtr eventPtr, InputSystem.InputDevice device)
        {
            if (device is not InputSystem.DualShock.DualShock4GamepadHID
                || eventPtr.type != InputSystem.LowLevel.StateEvent.Type)
                return;

            if (InputSystem.LowLevel.InputState.currentUpdateType == InputSystem.LowLevel.InputUpdateType.Editor)
                return;

            long payload = eventPtr.sizeInBytes - StateEventHeaderSize;
            // The report must reach the finger byte plus the three coordinate bytes: 35 + 4 = 39
            // bytes over USB.
            if (payload < UsbFingerOffset + 4L)
                return;

            RawReport state;
            try
            {
                state = InputSystem.LowLevel.StateEvent.GetState<RawReport>(eventPtr);
            }
            catch (System.InvalidOperationException)
            {
                // Z HID deskriptoru neidentifikovana velikost reportu; platformni stav se tim nedotkl,
                // jen tahle nativni komponenta zustava slepa.
                return;
            }

            bool bluetooth = payload > UsbReportSize;
            // Over Bluetooth the same bytes end two later, so at least 35 + 2 + 4 = 41 bytes are
            // needed.
            if (bluetooth && payload < UsbFingerOffset + BluetoothShift + 4L)
                return;

            byte fingers = bluetooth ? state.btFinger : state.usbFinger;
            byte b0 = bluetooth ? state.bt0 : state.usb0;
            byte b1 = bluetooth ? state.bt1 : state.usb1;
            byte b2 = bluetooth ? state.bt2 : state.usb2;

            // Prst neni s plochou v kontaktu: posledni pozice pred skokem se nezapocita
            // do prvni souradnice dalsiho dotyku.
            bool finger0Active = (fingers & 0x80) == 0;
            // The low seven bits are a contact id that changes with every new touch.
            int contact = fingers & 0x7F;
            if (!finger0Active)
            {
                s_touching = false;
                s_touchId = -1;
                return;
            }

            // X and Y are 12 bits each. For example, b0=0x34, b1=0x52, b2=0x10 gives x = 0x234 =
            // 564 and y = 0x105 = 261.
            var position = new Vector2(b0 | ((b1 & 0x0F) << 8), (b1 >> 4) | (b2 << 4));
            // Movement adds up only while the same contact continues. A new contact id just sets
            // the starting point, so touching down elsewhere does not count as a swipe.
            if (s_touching && contact == s_touchId)
                s_delta += position - s_last;

            s_touching = true;
            s_touchId = contact;
            s_last = position;
        }
    }
}
