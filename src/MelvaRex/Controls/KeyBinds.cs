/*
 * Maps bindable input actions to keyboard keys, mouse buttons and gamepad controls, packs each
 * binding into one int per slot, and answers per-frame queries such as pressed, held or
 * auto-repeated for an action. Get layers the persisted per-scheme override lists over the static
 * default tables. Writes go through Set, ClearSlot and ResetAll, and each of them calls
 * NotifySchemeChanged once it stores. UpdateLastUsedScheme must run once per frame: it samples pad
 * buttons, flushes device-change notices queued by the InputSystem callback and tracks the device
 * used last for Auto mode. ActiveContext and Allows decide whether a query sees input at all, and
 * the label methods turn encoded bindings into display text and localization keys.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MelvaRex.Screen;
using MelvaRex.UI;
using MelvaRex.Utils;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Layouts;

namespace MelvaRex.Controls
{
	/// <summary>
	/// The binding layer. Every bindable command has two slots per device
	/// scheme, each holding a device-encoded binding; defaults come from static
	/// tables here, and the persisted slots override them once set.
	///
	/// Two encodings share the int space with raw Keyboard.current[Key] ids:
	/// pads take -2000 - PadControlNames index, mouse buttons take
	/// -1000 - button index (0 left, 1 right, 2 middle). Keys never go
	/// negative, so the three spaces cannot collide. In Auto mode the active
	/// scheme follows the device used last.
	/// </summary>
	public static class KeyBinds
	{
		/// <summary>Input contexts. The Screen context also lets Game input
		/// through; every other context only allows itself.</summary>
		public enum InputContext
		{
			Game,
			Screen,
			Modal,
			Rebinding,
		}

		/// <summary>The layout flavor of the connected pad.</summary>
		public enum PadKind
		{
			Generic,
			Xbox,
			PlayStation,
			SteamDeck,
		}

		/// <summary>Which kind of binding produced a press.</summary>
		public enum PressSource
		{
			None,
			MouseOnly,
			KeyOrPad,
		}

		/// <summary>
		/// Slot numbers passed around are 1-based, and Index clamps anything outside 1..2 onto the
		/// nearest slot.
		/// </summary>
		public const int SlotCount = 2;
		/// <summary>
		/// Sizes the per-action repeat timers and the persisted lists; the default tables are
		/// indexed by the same enum values, but Default bounds-checks them separately.
		/// </summary>
		public static readonly int ActionCount = Enum.GetValues(typeof(InputActionId)).Length;

		/// <summary>
		/// Marks a slot the player deliberately cleared: Get returns it as it is, while a stored -1
		/// or 0 means "use the default".
		/// </summary>
		public const int EmptyBinding = -3000;
		public const int MouseEncodingBase = -1000;
		/// <summary>
		/// Encodings count downward, so pad index 3 becomes -2003 and mouse button 1 becomes -1001;
		/// IsPad and IsMouse accept anything from their base down to just above the next base.
		/// </summary>
		public const int PadEncodingBase = -2000;

		/// <summary>Pad controls, in encoding order.</summary>
		private static readonly string[] PadControlNames = new string[]
		{
			"buttonSouth", "buttonEast", "buttonWest", "buttonNorth",
			"dpad/up", "dpad/down", "dpad/left", "dpad/right",
			"leftShoulder", "rightShoulder", "leftTrigger", "rightTrigger",
			"start", "select",
			"leftStick/up", "leftStick/down", "leftStick/left", "leftStick/right",
		};

		/// <summary>
		/// The label tables are read by position, so each must list its labels in the same order as
		/// PadControlNames; PadLabelsFor also returns the Xbox table for Generic pads.
		/// </summary>
		private static readonly string[] PadLabelsXbox = new string[]
		{
			"A", "B", "X", "Y",
			"DPAD UP", "DPAD DOWN", "DPAD LEFT", "DPAD RIGHT",
			"LB", "RB", "LT", "RT",
			"MENU", "VIEW",
			"STICK UP", "STICK DOWN", "STICK LEFT", "STICK RIGHT",
		};

		private static readonly string[] PadLabelsPlayStation = new string[]
		{
			"CROSS", "CIRCLE", "SQUARE", "TRIANGLE",
			"DPAD UP", "DPAD DOWN", "DPAD LEFT", "DPAD RIGHT",
			"L1", "R1", "L2", "R2",
			"OPTIONS", "CREATE",
			"STICK UP", "STICK DOWN", "STICK LEFT", "STICK RIGHT",
		};

		private static readonly string[] PadLabelsSteamDeck = new string[]
		{
			"A", "B", "X", "Y",
			"DPAD UP", "DPAD DOWN", "DPAD LEFT", "DPAD RIGHT",
			"L1", "R1", "L2", "R2",
			"MENU", "VIEW",
			"STICK UP", "STICK DOWN", "STICK LEFT", "STICK RIGHT",
		};

		/// <summary>
		/// Row i holds the two defaults of the action whose InputActionId value is i, column 0 for
		/// slot 1 and column 1 for slot 2; -1 means no default, and EncodeMouse(1) puts the right
		/// mouse button on slot 2 of rows 5 and 11.
		/// </summary>
		private static readonly int[][] KeyboardDefaults = new int[][]
		{
			new int[] { (int)Key.UpArrow, (int)Key.W },
			new int[] { (int)Key.DownArrow, (int)Key.S },
			new int[] { (int)Key.LeftArrow, (int)Key.A },
			new int[] { (int)Key.RightArrow, (int)Key.D },
			new int[] { (int)Key.Enter, (int)Key.Space },
			new int[] { (int)Key.Escape, EncodeMouse(1) },
			new int[] { (int)Key.UpArrow, (int)Key.W },
			new int[] { (int)Key.DownArrow, (int)Key.S },
			new int[] { (int)Key.LeftArrow, (int)Key.A },
			new int[] { (int)Key.RightArrow, (int)Key.D },
			new int[] { (int)Key.Enter, (int)Key.Space },
			new int[] { (int)Key.Escape, EncodeMouse(1) },
			new int[] { (int)Key.Delete, -1 },
			new int[] { (int)Key.Q, (int)Key.PageUp },
			new int[] { (int)Key.E, (int)Key.PageDown },
			new int[] { (int)Key.Digit1, (int)Key.Home },
			new int[] { (int)Key.Digit3, (int)Key.End },
			new int[] { (int)Key.U, -1 },
			new int[] { (int)Key.H, -1 },
			new int[] { (int)Key.Tab, -1 },
			new int[] { (int)Key.PageUp, -1 },
			new int[] { (int)Key.PageDown, -1 },
		};

		/// <summary>
		/// Same layout as KeyboardDefaults, with EncodePad indexes into PadControlNames:
		/// EncodePad(4) is dpad/up and EncodePad(14) is leftStick/up. A 0 leaves slot 2 without a
		/// default because IsUnset treats 0 as unset.
		/// </summary>
		private static readonly int[][] PadDefaults = new int[][]
		{
			new int[] { EncodePad(4), EncodePad(14) },
			new int[] { EncodePad(5), EncodePad(15) },
			new int[] { EncodePad(6), EncodePad(16) },
			new int[] { EncodePad(7), EncodePad(17) },
			new int[] { EncodePad(0), EncodePad(12) },
			new int[] { EncodePad(1), EncodePad(13) },
			new int[] { EncodePad(4), EncodePad(14) },
			new int[] { EncodePad(5), EncodePad(15) },
			new int[] { EncodePad(6), EncodePad(16) },
			new int[] { EncodePad(7), EncodePad(17) },
			new int[] { EncodePad(0), EncodePad(12) },
			new int[] { EncodePad(1), EncodePad(13) },
			new int[] { EncodePad(2), 0 },
			new int[] { EncodePad(8), 0 },
			new int[] { EncodePad(9), 0 },
			new int[] { EncodePad(10), 0 },
			new int[] { EncodePad(11), 0 },
			new int[] { EncodePad(3), 0 },
			new int[] { EncodePad(2), 0 },
			new int[] { EncodePad(8), 0 },
			new int[] { EncodePad(10), 0 },
			new int[] { EncodePad(11), 0 },
		};

		/// <summary>
		/// The scheme Auto mode reports while a pad is connected; UpdateLastUsedScheme sets it when
		/// a device is used, and the device-change callback sets it on connect or disconnect.
		/// </summary>
		private static InputScheme _lastUsedScheme = InputScheme.KeyboardMouse;
		/// <summary>
		/// Keeps InputSystem.onDeviceChange from being subscribed more than once.
		/// </summary>
		private static bool _deviceChangesHooked;
		/// <summary>
		/// Set by the device-change callback and by initialization; UpdateLastUsedScheme clears it
		/// and raises SchemeChanged from the frame loop, not from inside the callback.
		/// </summary>
		private static bool _deviceChangePending;

		/// <summary>
		/// The pad and input-update count of the last sample. SamplePadButtons skips work when both
		/// match, so repeated queries within one update see the same snapshot.
		/// </summary>
		private static Gamepad _sampledPad;
		private static uint _padSampleUpdate;
		/// <summary>
		/// Indexed like PadControlNames: held stores isPressed from the last sample, and pressed is
		/// true only for a press that starts while the control was not held at the previous sample.
		/// </summary>
		private static readonly bool[] _padHeld = new bool[PadControlNames.Length];
		private static readonly bool[] _padPressed = new bool[PadControlNames.Length];

		/// <summary>
		/// Seconds of unscaled time: the first repeat of a held action comes RepeatDelay after the
		/// press, and later ones every RepeatInterval.
		/// </summary>
		public static float RepeatDelay = 0.35f;
		public static float RepeatInterval = 0.12f;
		/// <summary>
		/// Per action, the unscaled time of the next repeat, or 0 while the action is not held.
		/// </summary>
		private static readonly float[] _nextRepeatAt = new float[ActionCount];

		/// <summary>
		/// The loaded flag is set before Resources.Load runs, so a missing asset is looked up only
		/// once and the null result stays cached.
		/// </summary>
		private static PadGlyphSet _padGlyphs;
		private static bool _padGlyphsLoaded;
		public const string PadGlyphsResourcePath = "Game/PadGlyphs";

		/// <summary>
		/// Keyed by the raw mouse labels from RawLabel; ShortLabel checks it after the active label
		/// table.
		/// </summary>
		private static readonly Dictionary<string, string> ShortLabels = new Dictionary<string, string>
		{
			{ "MOUSE LEFT", "LMB" },
			{ "MOUSE RIGHT", "RMB" },
			{ "MOUSE MIDDLE", "MMB" },
		};

		public const int ShortLabelMaxLength = 4;

		/// <summary>
		/// Hand-picked short forms for keys; AutoShortKey checks this before its generic rules.
		/// </summary>
		private static readonly Dictionary<Key, string> AutoShortKeys = new Dictionary<Key, string>
		{
			{ Key.Enter, "ENT" },
			{ Key.NumpadEnter, "ENT" },
			{ Key.Space, "SPC" },
			{ Key.Tab, "TAB" },
			{ Key.Backspace, "BKSP" },
			{ Key.Escape, "ESC" },
			{ Key.Delete, "DEL" },
			{ Key.Insert, "INS" },
			{ Key.Home, "HOME" },
			{ Key.End, "END" },
			{ Key.PageUp, "PGUP" },
			{ Key.PageDown, "PGDN" },
			{ Key.UpArrow, "↑" },
			{ Key.DownArrow, "↓" },
			{ Key.LeftArrow, "←" },
			{ Key.RightArrow, "→" },
			{ Key.LeftShift, "LSH" },
			{ Key.RightShift, "RSH" },
			{ Key.LeftCtrl, "LCT" },
			{ Key.RightCtrl, "RCT" },
			{ Key.LeftAlt, "LAL" },
			{ Key.RightAlt, "RAL" },
			{ Key.LeftMeta, "WIN" },
			{ Key.RightMeta, "WIN" },
			{ Key.ContextMenu, "MENU" },
			{ Key.CapsLock, "CAPS" },
			{ Key.NumLock, "NUML" },
			{ Key.ScrollLock, "SCRL" },
			{ Key.PrintScreen, "PRTS" },
			{ Key.Pause, "PAUS" },
			{ Key.Backquote, "`" },
			{ Key.Minus, "-" },
			{ Key.Equals, "=" },
			{ Key.LeftBracket, "[" },
			{ Key.RightBracket, "]" },
			{ Key.Semicolon, ";" },
			{ Key.Quote, "'" },
			{ Key.Backslash, "\\" },
			{ Key.Comma, "," },
			{ Key.Period, "." },
			{ Key.Slash, "/" },
			{ Key.NumpadDivide, "N/" },
			{ Key.NumpadMultiply, "N*" },
			{ Key.NumpadMinus, "N-" },
			{ Key.NumpadPlus, "N+" },
			{ Key.NumpadPeriod, "N." },
			{ Key.NumpadEquals, "N=" },
		};

		public static bool IsEmpty(int value)
		{
			return value == EmptyBinding;
		}

		public static int EncodeMouse(int button)
		{
			return MouseEncodingBase - button;
		}

		public static int EncodePad(int index)
		{
			return PadEncodingBase - index;
		}

		/// <summary>
		/// Pad encodings run from -2000 down to -2999, which is wider than PadControlNames, so code
		/// that indexes the names bounds-checks again.
		/// </summary>
		public static bool IsPad(int value)
		{
			return value <= PadEncodingBase && value > EmptyBinding;
		}

		public static bool IsMouse(int value)
		{
			return value <= MouseEncodingBase && value > PadEncodingBase;
		}

		/// <summary>True for "no binding": zero, small negatives that fall in
		/// no encoding, and an explicitly emptied slot.</summary>
		public static bool IsUnset(int value)
		{
			// Examples: -1, 0 and -999 are unset, -1000 is the left mouse button, and -3000 is a
			// cleared slot; positive values are keys.
			return (value <= 0 && value > MouseEncodingBase) || value == EmptyBinding;
		}

		/// <summary>
		/// Tests one encoded binding's held state, with no context or rebinding check.
		/// </summary>
		public static bool IsBindingHeld(int binding)
		{
			return Check(binding, false);
		}

		private static string[] PadLabelsFor(PadKind kind)
		{
			switch (kind)
			{
				case PadKind.PlayStation: return PadLabelsPlayStation;
				case PadKind.SteamDeck: return PadLabelsSteamDeck;
				default: return PadLabelsXbox;
			}
		}

		/// <summary>The layout flavor of the connected pad, sniffed from the
		/// device class and the device description. Generic when no pad is
		/// connected or nothing matches.</summary>
		public static PadKind ConnectedPadKind
		{
			get
			{
				var current = Gamepad.current;
				if (current == null)
				{
					return PadKind.Generic;
				}
				string typeName = current.GetType().FullName ?? "";
				InputDeviceDescription description = current.description;
				// Joins product, manufacturer and device name in lower case. The Steam test runs
				// first, so a device whose description mentions steam is SteamDeck even if its
				// type is DualSense.
				string identity = (description.product + " " + description.manufacturer + " " + current.name).ToLowerInvariant();
				if (identity.Contains("steam") || identity.Contains("deck") || identity.Contains("jupiter"))
				{
					return PadKind.SteamDeck;
				}
				if (typeName.Contains("DualShock") || typeName.Contains("DualSense")
					|| identity.Contains("dualshock") || identity.Contains("dualsense")
					|| identity.Contains("playstation") || identity.Contains("sony"))
				{
					return PadKind.PlayStation;
				}
				if (typeName.Contains("XInput") || identity.Contains("xbox") || identity.Contains("xinput"))
				{
					return PadKind.Xbox;
				}
				return PadKind.Generic;
			}
		}

		/// <summary>Localization key for the connected pad flavor.</summary>
		public static string PadKindKey(PadKind kind)
		{
			// Generic and any unlisted kind both map to the generic key.
			switch (kind)
			{
				case PadKind.Xbox: return "controls.pad_xbox";
				case PadKind.PlayStation: return "controls.pad_playstation";
				case PadKind.SteamDeck: return "controls.pad_steamdeck";
				default: return "controls.pad_generic";
			}
		}

		public static int PadControlCount
		{
			get { return PadControlNames.Length; }
		}

		/// <summary>Default binding for one slot under the given scheme; stored
		/// values override this only for slots the player rebound.</summary>
		public static int Default(InputScheme scheme, InputActionId action, int slot)
		{
			// Any scheme other than Gamepad reads the keyboard table.
			int[][] table = scheme == InputScheme.Gamepad ? PadDefaults : KeyboardDefaults;
			int index = (int)action;
			if (index < 0 || index >= table.Length)
			{
				// An action beyond the table's rows gets -1, which Get and Check treat as unset.
				return -1;
			}
			// Slot 2 or higher reads column 1, and slot 1 or lower reads column 0, matching the
			// clamping in Index.
			return slot > 1 ? table[index][1] : table[index][0];
		}

		/// <summary>The per-scheme overrides array of the persisted model,
		/// lazily grown to two slots per action. Heals conflicts once per
		/// model.</summary>
		private static List<int> StoreFor(InputScheme scheme)
		{
			// With no PersistenceManager or model this returns null; callers then fall back to
			// defaults, and writes are dropped.
			var model = Singleton<PersistenceManager>.Instance != null ? Singleton<PersistenceManager>.Instance.Model : null;
			if (model == null)
			{
				return null;
			}
			if (scheme == InputScheme.Gamepad)
			{
				if (model.KEYBINDS_PAD == null) model.KEYBINDS_PAD = new List<int>();
				while (model.KEYBINDS_PAD.Count < ActionCount * SlotCount) model.KEYBINDS_PAD.Add(-1);
				return model.KEYBINDS_PAD;
			}
			if (model.KEYBINDS == null) model.KEYBINDS = new List<int>();
			while (model.KEYBINDS.Count < ActionCount * SlotCount) model.KEYBINDS.Add(-1);
			// Called only from the keyboard branch, but it heals every scheme. It runs once per
			// model object, so a newly loaded model is healed again.
			HealConflictsOnce(model);
			return model.KEYBINDS;
		}

		/// <summary>
		/// True while HealConflictsOnce runs, so the StoreFor and Get calls it makes don't re-enter
		/// it; _healedModel remembers the model already handled.
		/// </summary>
		private static bool _healing;
		private static object _healedModel;

		private static int Index(InputActionId action, int slot)
		{
			// Example: action value 3 with slot 2 gives 3*2+1 = 7; slot 0 clamps to 6 and slot 5
			// clamps to 7.
			return (int)action * SlotCount + Mathf.Clamp(slot - 1, 0, SlotCount - 1);
		}

		/// <summary>The action name without its Menu/Game prefix.</summary>
		private static string RoleOf(InputActionId action)
		{
			string name = action.ToString();
			// Drops a four-letter Menu or Game prefix, so MenuTabPrev yields TabPrev, and two
			// actions differing only in that prefix share a role.
			return name.StartsWith("Menu") || name.StartsWith("Game") ? name.Substring(4) : name;
		}

		/// <summary>Where an action is live: Menu* in the menus, Game* in
		/// play, Cancel everywhere.</summary>
		private enum Scope { Menu, Game, Global }

		private static Scope ScopeOf(InputActionId action)
		{
			// A role of Cancel is Global whatever its prefix; names without a Game prefix fall
			// into Menu scope.
			if (RoleOf(action) == "Cancel")
			{
				return Scope.Global;
			}
			return action.ToString().StartsWith("Game") ? Scope.Game : Scope.Menu;
		}

		/// <summary>An action shares freely with itself and with its Menu/Game
		/// counterpart; Cancel shares with nothing else; otherwise actions may
		/// share only across different scopes.</summary>
		private static bool CanShareBinding(InputActionId a, InputActionId b)
		{
			if (a == b || RoleOf(a) == RoleOf(b))
			{
				return true;
			}
			Scope sa = ScopeOf(a), sb = ScopeOf(b);
			if (sa == Scope.Global || sb == Scope.Global)
			{
				return false;
			}
			// A Menu action and a Game action with different roles may share; two actions of the
			// same scope with different roles may not.
			return sa != sb;
		}

		/// <summary>The other action holding this value under the scheme
		/// that may not share it, or null. Unset values never conflict.</summary>
		public static InputActionId? FindConflict(InputScheme scheme, InputActionId action, int value)
		{
			// EmptyBinding and -1 count as unset, so clearing a slot or reverting it to its
			// default never conflicts.
			if (IsUnset(value))
			{
				return null;
			}
			// Compares effective values through Get, so another action's untouched default also
			// counts as a conflict; the first clash in enum order is returned.
			foreach (InputActionId other in (InputActionId[])Enum.GetValues(typeof(InputActionId)))
			{
				if (CanShareBinding(action, other))
				{
					continue;
				}
				for (int s = 1; s <= SlotCount; s++)
				{
					if (Get(scheme, other, s) == value)
					{
						return other;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Walks every pair of slots in flattened Index order, for each scheme. A pair clashes when
		/// both effective values are set and equal and CanShareBinding refuses the two actions.
		/// </summary>
		private static void HealConflictsOnce(object model)
		{
			// _healedModel is set before the work starts, so a model stays marked as handled even
			// if healing throws.
			if (_healing || _healedModel == model)
			{
				return;
			}
			_healing = true;
			_healedModel = model;
			try
			{
				InputActionId[] actions = (InputActionId[])Enum.GetValues(typeof(InputActionId));
				int slots = actions.Length * SlotCount;
				foreach (InputScheme scheme in (InputScheme[])Enum.GetValues(typeof(InputScheme)))
				{
					List<int> store = StoreFor(scheme);
					if (store == null)
					{
						continue;
					}
					for (int i = 0; i < slots; i++)
					{
						for (int j = i + 1; j < slots; j++)
						{
							// i / SlotCount recovers the action index and i % SlotCount + 1 the
							// 1-based slot, the inverse of Index.
							InputActionId a = actions[i / SlotCount], b = actions[j / SlotCount];
							if (CanShareBinding(a, b))
							{
								continue;
							}
							int sa = (i % SlotCount) + 1, sb = (j % SlotCount) + 1;
							int va = Get(scheme, a, sa);
							if (IsUnset(va) || va != Get(scheme, b, sb))
							{
								continue;
							}
							// The later slot's override is removed first, reverting it to its
							// default; if it has none, the earlier slot's override goes. When both
							// sides are defaults, there is nothing stored to remove.
							if (!IsUnset(store[Index(b, sb)]))
							{
								store[Index(b, sb)] = -1;
							}
							else if (!IsUnset(store[Index(a, sa)]))
							{
								store[Index(a, sa)] = -1;
							}
						}
					}
				}
			}
			finally
			{
				// Resetting the flag in finally lets a later model be healed after an exception.
				_healing = false;
			}
		}

		/// <summary>
		/// Resolution: no store gives the default; a stored EmptyBinding stays empty; a stored
		/// unset value (-1 or 0) gives the default; anything else is the override. Example:
		/// keyboard slot 1 of row 0 stores -1, so Get returns Key.UpArrow.
		/// </summary>
		public static int Get(InputScheme scheme, InputActionId action, int slot)
		{
			List<int> store = StoreFor(scheme);
			if (store == null)
			{
				return Default(scheme, action, slot);
			}
			int value = store[Index(action, slot)];
			if (IsEmpty(value))
			{
				return EmptyBinding;
			}
			return IsUnset(value) ? Default(scheme, action, slot) : value;
		}

		/// <summary>Unbinds a slot (single-slot delete); the slot stays empty
		/// instead of falling back to its default.</summary>
		public static void ClearSlot(InputScheme scheme, InputActionId action, int slot)
		{
			// SchemeChanged is raised even when no store exists and nothing was written.
			List<int> store = StoreFor(scheme);
			if (store != null)
			{
				store[Index(action, slot)] = EmptyBinding;
			}
			NotifySchemeChanged();
		}

		/// <summary>Stores a binding. Returns false - and writes nothing - when
		/// the value is already held by another action; callers resolve first
		/// through FindConflict.</summary>
		public static bool Set(InputScheme scheme, InputActionId action, int slot, int value)
		{
			// -1 and EmptyBinding are unset, so they skip the conflict check; passing -1 reverts a
			// slot to its default. Without a store the method still returns true.
			if (FindConflict(scheme, action, value) != null)
			{
				return false;
			}
			List<int> store = StoreFor(scheme);
			if (store != null)
			{
				store[Index(action, slot)] = value;
			}
			NotifySchemeChanged();
			return true;
		}

		/// <summary>
		/// Writes -1 into every slot of each scheme, which also undoes cleared slots, so Get
		/// returns the defaults everywhere afterwards.
		/// </summary>
		public static void ResetAll()
		{
			foreach (InputScheme scheme in (InputScheme[])Enum.GetValues(typeof(InputScheme)))
			{
				List<int> store = StoreFor(scheme);
				if (store != null)
				{
					for (int i = 0; i < store.Count; i++)
					{
						store[i] = -1;
					}
				}
			}
			NotifySchemeChanged();
		}

		/// <summary>The persisted input mode; Auto when nothing is
		/// persisted.</summary>
		public static InputMode Mode
		{
			get
			{
				var model = Singleton<PersistenceManager>.Instance != null ? Singleton<PersistenceManager>.Instance.Model : null;
				// Stored values outside 0..2 are clamped before the cast. The setter writes the
				// raw int and raises no SchemeChanged; the next UpdateLastUsedScheme reports any
				// change.
				return model != null ? (InputMode)Mathf.Clamp(model.SETTINGS_INPUT_MODE, 0, 2) : InputMode.Auto;
			}
			set
			{
				var model = Singleton<PersistenceManager>.Instance != null ? Singleton<PersistenceManager>.Instance.Model : null;
				if (model != null)
				{
					model.SETTINGS_INPUT_MODE = (int)value;
				}
			}
		}

		public static bool GamepadConnected
		{
			get { return Gamepad.current != null; }
		}

		/// <summary>Fires when the active input scheme changes - a device
		/// connects or disconnects, or another device is used. Also fires
		/// after a rebind, so displays refresh promptly.</summary>
		public static event Action<InputScheme> SchemeChanged;

		/// <summary>
		/// The last scheme passed to SchemeChanged; ReportSchemeIfChanged compares against it.
		/// </summary>
		private static InputScheme _reportedScheme = InputScheme.KeyboardMouse;

		private static void ReportSchemeIfChanged()
		{
			var scheme = ActiveScheme;
			if (scheme == _reportedScheme)
			{
				return;
			}
			_reportedScheme = scheme;
			SchemeChanged?.Invoke(scheme);
		}

		/// <summary>Raises SchemeChanged unconditionally, e.g. after a
		/// rebind.</summary>
		public static void NotifySchemeChanged()
		{
			// Updating _reportedScheme here keeps a following ReportSchemeIfChanged from firing
			// again for the same scheme.
			_reportedScheme = ActiveScheme;
			SchemeChanged?.Invoke(_reportedScheme);
		}

		public static InputScheme ActiveScheme
		{
			get
			{
				switch (Mode)
				{
					case InputMode.KeyboardMouse:
						return InputScheme.KeyboardMouse;
					case InputMode.Gamepad:
						return InputScheme.Gamepad;
					default:
						// Auto mode hooks device events on the first query. With no pad connected
						// the answer is KeyboardMouse, even if _lastUsedScheme still says Gamepad.
						HookDeviceChanges();
						return GamepadConnected ? _lastUsedScheme : InputScheme.KeyboardMouse;
				}
			}
		}

		/// <summary>Tracks which device was used last; call once per frame.</summary>
		public static void UpdateLastUsedScheme()
		{
			// Sampling comes first so that AnyPadControlPressed sees this update's presses; the
			// queued device notice is flushed before scheme tracking starts.
			HookDeviceChanges();
			SamplePadButtons();
			if (_deviceChangePending)
			{
				_deviceChangePending = false;
				NotifySchemeChanged();
			}
			PadUsedThisFrame = false;

			// The threshold is compared with a squared magnitude, so a stick counts as moved
			// beyond about 0.45 of full deflection.
			const float stickThreshold = 0.2f;
			Gamepad pad = Gamepad.current;
			if (pad != null && pad.wasUpdatedThisFrame)
			{
				// PadUsedThisFrame counts only the left stick and pad buttons; the right stick
				// switches the scheme without setting it.
				bool leftStickMoved = pad.leftStick.ReadValue().sqrMagnitude > stickThreshold;
				if (leftStickMoved || AnyPadControlPressed())
				{
					PadUsedThisFrame = true;
				}
				if (leftStickMoved || pad.rightStick.ReadValue().sqrMagnitude > stickThreshold || AnyPadControlPressed())
				{
					_lastUsedScheme = InputScheme.Gamepad;
					ReportSchemeIfChanged();
					// A pad action wins the frame: the keyboard and mouse checks below are
					// skipped, so a key pressed in the same frame doesn't flip the scheme back.
					return;
				}
			}

			Keyboard keyboard = Keyboard.current;
			Mouse mouse = Mouse.current;
			bool keyPressed = keyboard != null && keyboard.anyKey.wasPressedThisFrame;
			bool mousePressed = mouse != null
				&& (mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame || mouse.middleButton.wasPressedThisFrame);
			// Only a new key or mouse-button press switches back; mouse movement alone does not.
			if (keyPressed || mousePressed)
			{
				_lastUsedScheme = InputScheme.KeyboardMouse;
			}
			// Reached on the no-pad-input path as well, so a change caused by Mode or by a device
			// event is still reported.
			ReportSchemeIfChanged();
		}

		/// <summary>
		/// Runs at SubsystemRegistration, before scenes load, and clears sampled pad state.
		/// uint.MaxValue forces the next SamplePadButtons call to sample afresh, and the pending
		/// flag makes the next UpdateLastUsedScheme announce the starting scheme.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void InitializeInputScheme()
		{
			_sampledPad = null;
			_padSampleUpdate = uint.MaxValue;
			Array.Clear(_padHeld, 0, _padHeld.Length);
			Array.Clear(_padPressed, 0, _padPressed.Length);
			HookDeviceChanges();
			_lastUsedScheme = GamepadConnected ? InputScheme.Gamepad : InputScheme.KeyboardMouse;
			_deviceChangePending = true;
		}

		private static void HookDeviceChanges()
		{
			if (_deviceChangesHooked)
			{
				return;
			}
			_deviceChangesHooked = true;
			_lastUsedScheme = GamepadConnected ? InputScheme.Gamepad : InputScheme.KeyboardMouse;
			_deviceChangePending = true;
			// The callback only records state and sets the pending flag; listeners hear about it
			// from UpdateLastUsedScheme. Non-pad devices and other change kinds return without
			// queueing anything.
			InputSystem.onDeviceChange += (device, change) =>
			{
				if (!(device is Gamepad))
				{
					return;
				}
				if (change == InputDeviceChange.Added || change == InputDeviceChange.Reconnected)
				{
					_lastUsedScheme = InputScheme.Gamepad;
				}
				else if (change == InputDeviceChange.Removed || change == InputDeviceChange.Disconnected)
				{
					bool otherPadPresent = false;
					// When one of several pads goes away, any other pad that is still added keeps
					// the Gamepad scheme.
					foreach (Gamepad other in Gamepad.all)
					{
						if (other != device && other.added)
						{
							otherPadPresent = true;
						}
					}
					if (!otherPadPresent)
					{
						_lastUsedScheme = InputScheme.KeyboardMouse;
					}
				}
				else
				{
					return;
				}
				_deviceChangePending = true;
			};
		}

		/// <summary>
		/// Only UpdateLastUsedScheme writes this, so it reflects that method's latest call.
		/// </summary>
		public static bool PadUsedThisFrame { get; private set; }

		/// <summary>
		/// Reads the edge-detected sample, so a control held across frames reports only on the
		/// update where its press starts.
		/// </summary>
		public static bool AnyPadControlPressed()
		{
			SamplePadButtons();
			for (int i = 0; i < PadControlNames.Length; i++)
			{
				if (_padPressed[i])
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>Samples the pad controls once per input update, so a press
		/// counts only on the frame it starts.</summary>
		private static void SamplePadButtons()
		{
			Gamepad pad = Gamepad.current;
			uint update = InputState.updateCount;
			if (pad == _sampledPad && update == _padSampleUpdate)
			{
				return;
			}
			// Switching to a different current pad clears held state, so on its first sample a
			// press counts on wasPressedThisFrame alone.
			if (pad != _sampledPad)
			{
				Array.Clear(_padHeld, 0, _padHeld.Length);
			}
			_sampledPad = pad;
			_padSampleUpdate = update;
			for (int i = 0; i < PadControlNames.Length; i++)
			{
				ButtonControl control = PadControl(i);
				bool held = control != null && control.isPressed;
				// A press needs the InputSystem edge for this frame and also no hold at the
				// previous sample.
				_padPressed[i] = control != null && control.wasPressedThisFrame && !_padHeld[i];
				_padHeld[i] = held;
			}
		}

		/// <summary>
		/// Returns true for every scheme, so CheckAction and WhoPressedIgnoringGate test both
		/// schemes' bindings whatever ActiveScheme says.
		/// </summary>
		private static bool SchemeListens(InputScheme scheme)
		{
			return true;
		}

		/// <summary>The pad control at an encoding index on the current pad,
		/// or null when no pad is connected or the index is out of range.</summary>
		private static ButtonControl PadControl(int index)
		{
			Gamepad current = Gamepad.current;
			if (current == null || index < 0 || index >= PadControlNames.Length)
			{
				return null;
			}
			// Resolves the control by its path, such as "dpad/up" or "leftStick/up"; a control
			// that isn't a ButtonControl comes back as null.
			return current[PadControlNames[index]] as ButtonControl;
		}

		/// <summary>
		/// Decodes one binding and reads its state: pressedThisFrame selects the press edge,
		/// otherwise the held state. Pad bindings read the sampled arrays, not the controls.
		/// </summary>
		private static bool Check(int bound, bool pressedThisFrame)
		{
			if (IsUnset(bound))
			{
				return false;
			}
			if (IsPad(bound))
			{
				int index = PadEncodingBase - bound;
				if (index < 0 || index >= PadControlNames.Length)
				{
					return false;
				}
				SamplePadButtons();
				return pressedThisFrame ? _padPressed[index] : _padHeld[index];
			}
			if (IsMouse(bound))
			{
				Mouse mouse = Mouse.current;
				if (mouse == null)
				{
					return false;
				}
				ButtonControl button;
				// 0 reads the left button, 1 the right, and any other mouse encoding reads the
				// middle button.
				switch (MouseEncodingBase - bound)
				{
					case 0: button = mouse.leftButton; break;
					case 1: button = mouse.rightButton; break;
					default: button = mouse.middleButton; break;
				}
				return pressedThisFrame ? button.wasPressedThisFrame : button.isPressed;
			}
			Keyboard keyboard = Keyboard.current;
			if (keyboard == null)
			{
				return false;
			}
			KeyControl key = keyboard[(Key)bound];
			if (key != null && (pressedThisFrame ? key.wasPressedThisFrame : key.isPressed))
			{
				return true;
			}
			// A binding to Enter also answers to the numpad Enter key.
			if (bound == (int)Key.Enter)
			{
				KeyControl numpadEnter = keyboard.numpadEnterKey;
				return pressedThisFrame ? numpadEnter.wasPressedThisFrame : numpadEnter.isPressed;
			}
			return false;
		}

		/// <summary>
		/// While true, ActiveContext reports Rebinding, and CheckAction and WhoPressedIgnoringGate
		/// report nothing.
		/// </summary>
		public static bool IsRebinding { get; set; }

		/// <summary>The context input currently belongs to; null while a
		/// screen transition runs.</summary>
		public static InputContext? ActiveContext
		{
			get
			{
				ScreenManager screens = Singleton<ScreenManager>.Instance;
				if (screens != null && screens.IsTransitioning)
				{
					return null;
				}
				if (IsRebinding)
				{
					return InputContext.Rebinding;
				}
				if (DialogManager.ModalDialogOpen)
				{
					return InputContext.Modal;
				}
				// Game is never returned here; Allows admits it only while Screen is active.
				return InputContext.Screen;
			}
		}

		/// <summary>
		/// Example: with a modal dialog open, Allows(Game) and Allows(Screen) are false and
		/// Allows(Modal) is true; during a transition every context is refused.
		/// </summary>
		public static bool Allows(InputContext context)
		{
			InputContext? active = ActiveContext;
			if (!active.HasValue)
			{
				return false;
			}
			if (active.Value == InputContext.Screen)
			{
				return context == InputContext.Game || context == InputContext.Screen;
			}
			return context == active.Value;
		}

		/// <summary>
		/// Independent of ActiveContext: a modal dialog does not block Back, but a transition, the
		/// on-screen keyboard or rebinding does.
		/// </summary>
		public static bool AllowsBack()
		{
			ScreenManager screens = Singleton<ScreenManager>.Instance;
			if (screens != null && screens.IsTransitioning)
			{
				return false;
			}
			if (OnScreenKeyboard.IsOpen)
			{
				return false;
			}
			return !IsRebinding;
		}

		/// <summary>
		/// An action fires if either slot of either scheme matches; rebinding suppresses every
		/// action.
		/// </summary>
		private static bool CheckAction(InputActionId action, bool pressedThisFrame)
		{
			if (IsRebinding)
			{
				return false;
			}
			foreach (InputScheme scheme in (InputScheme[])Enum.GetValues(typeof(InputScheme)))
			{
				if (!SchemeListens(scheme))
				{
					continue;
				}
				if (Check(Get(scheme, action, 1), pressedThisFrame) || Check(Get(scheme, action, 2), pressedThisFrame))
				{
					return true;
				}
			}
			return false;
		}

		public static bool WasPressed(InputActionId action, InputContext context = InputContext.Screen)
		{
			return Allows(context) && CheckAction(action, true);
		}

		public static bool IsHeld(InputActionId action, InputContext context = InputContext.Screen)
		{
			return Allows(context) && CheckAction(action, false);
		}

		/// <summary>
		/// Skips the context check but still returns false while rebinding.
		/// </summary>
		public static bool WasPressedIgnoringGate(InputActionId action)
		{
			return CheckAction(action, true);
		}

		/// <summary>Which kind of binding pressed the action this frame,
		/// regardless of context.</summary>
		public static PressSource WhoPressedIgnoringGate(InputActionId action)
		{
			if (IsRebinding)
			{
				return PressSource.None;
			}
			bool byMouse = false;
			bool byKeyOrPad = false;
			foreach (InputScheme scheme in (InputScheme[])Enum.GetValues(typeof(InputScheme)))
			{
				if (!SchemeListens(scheme))
				{
					continue;
				}
				for (int slot = 1; slot <= SlotCount; slot++)
				{
					int bound = Get(scheme, action, slot);
					if (!Check(bound, true))
					{
						continue;
					}
					if (IsMouse(bound))
					{
						byMouse = true;
					}
					else
					{
						byKeyOrPad = true;
					}
				}
			}
			// When a key or pad binding and a mouse binding both fired, KeyOrPad wins.
			if (byKeyOrPad)
			{
				return PressSource.KeyOrPad;
			}
			return byMouse ? PressSource.MouseOnly : PressSource.None;
		}

		/// <summary>
		/// Returns null when the context is gated, so callers reading through the result see no
		/// device.
		/// </summary>
		public static Keyboard KeyboardFor(InputContext context)
		{
			return Allows(context) ? Keyboard.current : null;
		}

		public static Mouse MouseFor(InputContext context)
		{
			return Allows(context) ? Mouse.current : null;
		}

		public static Gamepad GamepadFor(InputContext context)
		{
			return Allows(context) ? Gamepad.current : null;
		}

		/// <summary>
		/// Counts any key, but only the left mouse button and only the south or start button on a
		/// pad, read directly rather than from the sample.
		/// </summary>
		public static bool AnyPressed(InputContext context = InputContext.Screen)
		{
			if (!Allows(context))
			{
				return false;
			}
			Keyboard keyboard = Keyboard.current;
			if (keyboard != null && keyboard.anyKey.wasPressedThisFrame)
			{
				return true;
			}
			Mouse mouse = Mouse.current;
			if (mouse != null && mouse.leftButton.wasPressedThisFrame)
			{
				return true;
			}
			Gamepad pad = Gamepad.current;
			return pad != null && (pad.buttonSouth.wasPressedThisFrame || pad.startButton.wasPressedThisFrame);
		}

		/// <summary>True on the press, then again after RepeatDelay and every
		/// RepeatInterval while the action stays held.</summary>
		public static bool WasPressedOrRepeated(InputActionId action, InputContext context = InputContext.Screen)
		{
			// An action outside the timer array falls back to a plain press.
			int index = (int)action;
			if (index < 0 || index >= ActionCount)
			{
				return WasPressed(action, context);
			}
			if (!IsHeld(action, context))
			{
				// A release resets the timer, so the next hold starts with a fresh delay.
				_nextRepeatAt[index] = 0f;
				return false;
			}
			float now = Time.unscaledTime;
			if (WasPressed(action, context))
			{
				_nextRepeatAt[index] = now + RepeatDelay;
				return true;
			}
			// A hold whose press this method didn't see, for example because the context just
			// opened, waits a full RepeatDelay before its first repeat.
			if (_nextRepeatAt[index] <= 0f)
			{
				_nextRepeatAt[index] = now + RepeatDelay;
				return false;
			}
			if (now < _nextRepeatAt[index])
			{
				return false;
			}
			// Trace with the defaults: a press at 10.00 returns true and schedules 10.35; a call
			// at 10.20 returns false; at 10.36 it returns true and schedules 10.48, counted from
			// now rather than from the planned time.
			_nextRepeatAt[index] = now + RepeatInterval;
			return true;
		}

		public static int TabSwitchDelta(InputContext context = InputContext.Screen)
		{
			// If both tab actions fire in the same frame, previous wins and the result is -1.
			if (WasPressed(InputActionId.MenuTabPrev, context))
			{
				return -1;
			}
			return WasPressed(InputActionId.MenuTabNext, context) ? 1 : 0;
		}

		public static int SecondaryTabSwitchDelta(InputContext context = InputContext.Screen)
		{
			if (WasPressed(InputActionId.MenuSubTabPrev, context))
			{
				return -1;
			}
			return WasPressed(InputActionId.MenuSubTabNext, context) ? 1 : 0;
		}

		/// <summary>
		/// Ignores context and rebinding. The pad check reads the named controls directly, so the
		/// right stick is not counted.
		/// </summary>
		public static bool AnythingHeld()
		{
			Keyboard keyboard = Keyboard.current;
			if (keyboard != null && keyboard.anyKey.isPressed)
			{
				return true;
			}
			Mouse mouse = Mouse.current;
			if (mouse != null && (mouse.leftButton.isPressed || mouse.rightButton.isPressed || mouse.middleButton.isPressed))
			{
				return true;
			}
			for (int i = 0; i < PadControlNames.Length; i++)
			{
				ButtonControl control = PadControl(i);
				if (control != null && control.isPressed)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>The encoded pad control pressed this frame, or -1.</summary>
		public static int ReadPressedPadControl()
		{
			// Reads the controls directly, not the sampled arrays. With several presses the lowest
			// index wins, so south beats start; the -1 result counts as unset for IsUnset.
			for (int i = 0; i < PadControlNames.Length; i++)
			{
				ButtonControl control = PadControl(i);
				if (control != null && control.wasPressedThisFrame)
				{
					return EncodePad(i);
				}
			}
			return -1;
		}

		/// <summary>
		/// The active label table can replace the raw label; a null from the table keeps the raw
		/// text.
		/// </summary>
		public static string Label(int bound)
		{
			string raw = RawLabel(bound);
			InputLabelTable table = InputLabelTable.Active;
			string label = table != null ? table.Full(raw) : null;
			return label ?? raw;
		}

		public static Sprite Glyph(int bound)
		{
			if (!IsPad(bound))
			{
				return null;
			}
			PadGlyphSet glyphs = PadGlyphs;
			if (glyphs == null)
			{
				return null;
			}
			// The lookup uses the connected pad's kind, so one encoded binding can show different
			// art per pad flavor.
			return glyphs.Get(ConnectedPadKind, PadEncodingBase - bound);
		}

		public static PadGlyphSet PadGlyphs
		{
			get
			{
				if (!_padGlyphsLoaded)
				{
					_padGlyphsLoaded = true;
					_padGlyphs = Resources.Load<PadGlyphSet>(PadGlyphsResourcePath);
				}
				return _padGlyphs;
			}
		}

		/// <summary>
		/// Gives "-" when unset, the pad flavor's name for pad controls, MOUSE LEFT, RIGHT or
		/// MIDDLE, or the upper-cased Key name, such as "PAGEUP" for Key.PageUp. The label tables
		/// and ShortLabels use this text as their key.
		/// </summary>
		public static string RawLabel(int bound)
		{
			if (IsUnset(bound))
			{
				return "-";
			}
			if (IsPad(bound))
			{
				string[] labels = PadLabelsFor(ConnectedPadKind);
				int index = PadEncodingBase - bound;
				return index >= 0 && index < labels.Length ? labels[index] : "PAD ?";
			}
			if (IsMouse(bound))
			{
				switch (MouseEncodingBase - bound)
				{
					case 0: return "MOUSE LEFT";
					case 1: return "MOUSE RIGHT";
					case 2: return "MOUSE MIDDLE";
					default: return "MOUSE ?";
				}
			}
			return ((Key)bound).ToString().ToUpper();
		}

		public static string Label(InputScheme scheme, InputActionId action, int slot)
		{
			return Label(Get(scheme, action, slot));
		}

		/// <summary>
		/// Tries in order: the active table's short form, ShortLabels for mouse buttons, then
		/// AutoShortKey for keys; pad labels and "-" come back raw.
		/// </summary>
		public static string ShortLabel(int bound)
		{
			string raw = RawLabel(bound);
			InputLabelTable table = InputLabelTable.Active;
			string label = table != null ? table.Short(raw) : null;
			if (label != null)
			{
				return label;
			}
			string shortLabel;
			if (ShortLabels.TryGetValue(raw, out shortLabel))
			{
				return shortLabel;
			}
			if (!IsPad(bound) && !IsMouse(bound) && !IsUnset(bound))
			{
				return AutoShortKey((Key)bound);
			}
			return raw;
		}

		/// <summary>
		/// Examples: Key.A gives "A", Digit7 gives "7", Numpad4 gives "N4", and F12 fits as "F12".
		/// Any other name longer than four characters is cut to its first four, upper-cased.
		/// </summary>
		private static string AutoShortKey(Key key)
		{
			string shortName;
			if (AutoShortKeys.TryGetValue(key, out shortName))
			{
				return shortName;
			}
			string name = key.ToString();
			if (name.Length == 1)
			{
				return name.ToUpper();
			}
			if (name.StartsWith("Digit"))
			{
				return name.Substring(5);
			}
			// Matches "Numpad" plus one character; longer numpad names are handled by the table or
			// the later rules.
			if (name.StartsWith("Numpad") && name.Length == 7)
			{
				return "N" + name.Substring(6);
			}
			if (name.Length <= ShortLabelMaxLength)
			{
				return name.ToUpper();
			}
			if (name.StartsWith("OEM"))
			{
				return "O" + name.Substring(3);
			}
			return name.Substring(0, ShortLabelMaxLength).ToUpper();
		}

		public static string FullLabel(int bound)
		{
			string raw = RawLabel(bound);
			if (IsUnset(bound))
			{
				return "-";
			}
			if (IsMouse(bound))
			{
				// Mouse buttons look up "controls.binding.mouse.<button>" and fall back to the raw
				// label.
				return BindingLabel("mouse." + (MouseEncodingBase - bound), raw);
			}
			if (IsPad(bound))
			{
				int index = PadEncodingBase - bound;
				if (index < 0 || index >= PadControlNames.Length)
				{
					return raw;
				}
				string control = BindingLabel("pad." + index, Readable(PadControlNames[index].Replace("/", " ")));
				// D-pad (4..7) and stick directions (14 and up) show only the control description;
				// index 4 gives "DPAD UP".
				if ((index >= 4 && index <= 7) || index >= 14)
				{
					return control;
				}
				// PlayStation face buttons get their own localizable names under "ps.<index>".
				if (ConnectedPadKind == PadKind.PlayStation && index < 4)
				{
					raw = BindingLabel("ps." + index, raw);
				}
				// Other pad controls pair the flavor label with the layout name; with no
				// translations, index 0 on an Xbox pad gives "A (BUTTON SOUTH)".
				return control == raw ? raw : raw + " (" + control + ")";
			}

			string keyName = ((Key)bound).ToString();
			// Key defines other names with the same values as LeftMeta and RightMeta, so the name
			// is pinned to keep the localization key fixed.
			if (bound == (int)Key.LeftMeta)
			{
				keyName = "LeftMeta";
			}
			if (bound == (int)Key.RightMeta)
			{
				keyName = "RightMeta";
			}
			if (keyName.StartsWith("Digit"))
			{
				// Digits show only the number, so Digit1 gives "1".
				return keyName.Substring(5);
			}
			if (keyName.StartsWith("Numpad") && keyName.Length == 7 && char.IsDigit(keyName[6]))
			{
				// Numpad digits fill a localizable template; Numpad5 gives "NUMPAD 5" by default.
				return BindingLabel("numpad", "NUMPAD {key}").Replace("{key}", keyName.Substring(6));
			}
			InputLabelTable table = InputLabelTable.Active;
			string tableLabel = table != null ? table.Full(raw) : null;
			// Other keys look up "controls.binding.key.<snake_case>". PageUp, for example, uses
			// key.page_up and falls back to the table's full label or to "PAGE UP".
			return BindingLabel("key." + ToSnakeCase(keyName), tableLabel ?? Readable(keyName));
		}

		/// <summary>The localized "controls.binding.*" text, or the fallback
		/// when no translation exists.</summary>
		private static string BindingLabel(string name, string fallback)
		{
			string key = "controls.binding." + name;
			LocalizationManager localization = Singleton<LocalizationManager>.Instance;
			// Without a LocalizationManager the key itself stands in as the text. Either way, a
			// result equal to the key counts as missing and returns the fallback.
			string text = localization != null ? localization.Get(key) : key;
			return text == key ? fallback : text;
		}

		/// <summary>Upper-cases a camel-case name and splits it into words.</summary>
		private static string Readable(string name)
		{
			// Inserts a space before an upper-case letter that follows a lower-case one, and
			// before a digit that follows two letters: "buttonSouth" gives "BUTTON SOUTH", and
			// "OEM1" gives "OEM 1".
			StringBuilder builder = new StringBuilder();
			for (int i = 0; i < name.Length; i++)
			{
				char c = name[i];
				if (i > 0 && char.IsUpper(c) && name[i - 1] != ' ' && !char.IsUpper(name[i - 1]))
				{
					builder.Append(' ');
				}
				if (i > 1 && char.IsDigit(c) && char.IsLetter(name[i - 1]) && char.IsLetter(name[i - 2]))
				{
					builder.Append(' ');
				}
				builder.Append(char.ToUpperInvariant(c));
			}
			return builder.ToString();
		}

		/// <summary>
		/// Example: MenuTabPrev maps to "controls.menu_tab_prev".
		/// </summary>
		public static string NameKey(InputActionId action)
		{
			return "controls." + ToSnakeCase(action.ToString());
		}

		private static string ToSnakeCase(string name)
		{
			// Each upper-case letter after the first gets an underscore, so "MenuTabNext" gives
			// "menu_tab_next", and a run of capitals splits letter by letter.
			StringBuilder builder = new StringBuilder(name.Length + 4);
			for (int i = 0; i < name.Length; i++)
			{
				char c = name[i];
				if (char.IsUpper(c))
				{
					if (i > 0)
					{
						builder.Append('_');
					}
					builder.Append(char.ToLowerInvariant(c));
				}
				else
				{
					builder.Append(c);
				}
			}
			return builder.ToString();
		}

		public static string ModeKey(InputMode mode)
		{
			// Auto and any unlisted mode share the auto key.
			switch (mode)
			{
				case InputMode.KeyboardMouse: return "options.input_keyboard";
				case InputMode.Gamepad: return "options.input_gamepad";
				default: return "options.input_auto";
			}
		}

		public static string SchemeKey(InputScheme scheme)
		{
			// Any scheme other than Gamepad gets the keyboard key.
			return scheme == InputScheme.Gamepad ? "controls.scheme_gamepad" : "controls.scheme_keyboard";
		}
	}
}
