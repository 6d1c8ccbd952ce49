/*
 * Holds one DataModel of settings, progress and identity fields and persists it as a single file
 * in Application.persistentDataPath through SaveFormat, writing after each change. LoadAll
 * replaces the model from disk and runs the per-section load step, in which only SETTINGS applies
 * values to sound, display and analytics. It then migrates older progress into save slot 1. Save
 * slots live separately in SaveSlots: the model tracks the active slot and the current story
 * index, inventory and play time, and WriteActiveSlot copies those into the slot file.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using UnityEngine;

namespace MelvaRex
{
    public class PersistenceManager : Utils.Singleton<PersistenceManager>
    {
        public static string DATA_FILE_NAME = "settings.dat";

        /// <summary>
        /// LoadData replaces this object, so a DataModel reference taken before LoadAll points at
        /// the discarded instance.
        /// </summary>
        DataModel model = new DataModel();
        public DataModel Model { get { return this.model; } }

        public void LoadAll() {
            // The file is read before the section step so settings are applied from loaded values.
            // Migration runs last so it sees the loaded progress.
            LoadData();
            foreach (Section section in Enum.GetValues(typeof(Section))) {
                Load(section);
            }
            MigrateLegacyProgressIfNeeded();
        }

        // --------- Inventory API ---------

        /// <summary>True, pokud hráč daný item už vlastní.</summary>
        public bool PlayerHasInventoryItem(string itemId)
        {
            return model.PLAYER_INVENTORY != null && model.PLAYER_INVENTORY.Contains(itemId);
        }

        /// <summary>Přidá item do inventáře (idempotentní) a uloží.</summary>
        public void AddInventoryItem(string itemId)
        {
            // A null list is created here, and a repeated id returns without saving.
            if (model.PLAYER_INVENTORY == null)
                model.PLAYER_INVENTORY = new List<string>();
            if (model.PLAYER_INVENTORY.Contains(itemId)) return;
            model.PLAYER_INVENTORY.Add(itemId);
            SaveData();
        }

        /// <summary>True když je daný bonus už označený jako objevený.</summary>
        public bool IsBonusDiscovered(int bonusTypeIndex)
        {
            return model.DISCOVERED_BONUSES != null && model.DISCOVERED_BONUSES.Contains(bonusTypeIndex);
        }

        /// <summary>Označí bonus jako objevený (idempotentní) a uloží. True jen poprvé.</summary>
        public bool DiscoverBonus(int bonusTypeIndex)
        {
            // Negative indices are rejected. Like a repeat, they return false and nothing is
            // saved.
            if (bonusTypeIndex < 0) return false;
            if (model.DISCOVERED_BONUSES == null) model.DISCOVERED_BONUSES = new List<int>();
            if (model.DISCOVERED_BONUSES.Contains(bonusTypeIndex)) return false;
            model.DISCOVERED_BONUSES.Add(bonusTypeIndex);
            SaveData();
            return true;
        }

        /// <summary>
        /// Slot numbers run from 1 to SaveSlotData.SlotCount. 0 means no active slot, since
        /// DeleteSlot sets it and WriteActiveSlot skips it.
        /// </summary>
        public int ActiveSaveSlot { get { return model.ACTIVE_SAVE_SLOT; } }
        public bool SlotExists(int slot) { return SaveSlots.Exists(slot); }
        public SaveSlotData GetSlot(int slot) { return SaveSlots.Load(slot); }

        /// <summary>Začne novou hru ve slotu: první level, prázdný inventář, čas a score od 0. Zapíše slot a uloží.</summary>
        public void StartNewGameInSlot(int slot)
        {
            // Discovered bonuses are left as they are. The slot file is written before the central
            // file. A slot outside 1..SlotCount is still stored as active, but no slot file is
            // written for it.
            model.ACTIVE_SAVE_SLOT = slot;
            model.STORY_CURRENT_LEVEL_INDEX = 0;
            model.PLAYER_INVENTORY = new List<string>();
            // Čas a score od 0.
            model.PLAY_SECONDS = 0;
            NumberMatrixGame.ResetRunningTotalScore();
            WriteActiveSlot();
            SaveData();
        }

        /// <summary>Obnoví postup ze slotu (nastaví aktivní slot, story index, inventář a playSeconds, uloží). Vrací false pokud je slot prázdný.</summary>
        public bool LoadSlot(int slot)
        {
            // The inventory is copied so the model and the slot data don't share one list. The
            // running score is reset, not restored, and only the central file is written here, not
            // the slot file.
            SaveSlotData d = SaveSlots.Load(slot);
            if (d == null) return false;
            model.ACTIVE_SAVE_SLOT = slot;
            model.STORY_CURRENT_LEVEL_INDEX = d.storyLevelIndex;
            model.PLAYER_INVENTORY = d.inventory != null ? new List<string>(d.inventory) : new List<string>();
            NumberMatrixGame.ResetRunningTotalScore();
            model.PLAY_SECONDS = d.playSeconds;
            SaveData();
            return true;
        }

        public void DeleteSlot(int slot)
        {
            SaveSlots.Delete(slot);
            // Clearing the active slot stops later progress saves from writing the deleted slot
            // file again.
            if (model.ACTIVE_SAVE_SLOT == slot) model.ACTIVE_SAVE_SLOT = 0;
            SaveData();
        }

        void WriteActiveSlot()
        {
            int slot = model.ACTIVE_SAVE_SLOT;
            // Out-of-range slots, 0 included, are skipped. The inventory is copied so later model
            // changes don't alter the saved slot object.
            if (slot < 1 || slot > SaveSlotData.SlotCount) return;
            SaveSlots.Save(slot, new SaveSlotData
            {
                storyLevelIndex = model.STORY_CURRENT_LEVEL_INDEX,
                inventory = model.PLAYER_INVENTORY != null ? new List<string>(model.PLAYER_INVENTORY) : new List<string>(),
                totalScore = NumberMatrixGame.RunningTotalScore,
                playSeconds = model.PLAY_SECONDS,
            });
        }

        /// <summary>Jednorázová tolerantní migrace: starý postup v centrálním progress souboru bez slot souborů → uloží se jako slot 1.</summary>
        public void MigrateLegacyProgressIfNeeded()
        {
            if (model.SAVE_SLOTS_MIGRATED) return;
            model.SAVE_SLOTS_MIGRATED = true; // zablokuje dvojí migraci i při pozdějším vymazání slotů
            // Progress means a story index above 0 or a non-empty inventory, and an existing slot
            // 1 is never overwritten. The log reports the level 1-based, so index 3 shows as level
            // 4.
            bool hadProgress = model.STORY_CURRENT_LEVEL_INDEX > 0
                               || (model.PLAYER_INVENTORY != null && model.PLAYER_INVENTORY.Count > 0);
            if (hadProgress && !SaveSlots.Exists(1))
            {
                model.ACTIVE_SAVE_SLOT = 1;
                WriteActiveSlot();
                Utils.Debug.DebugUtils.Log($"[PersistenceManager] Stary postup preklopen do slotu 1 (level {model.STORY_CURRENT_LEVEL_INDEX + 1}).");
            }
            // The central file is saved whether or not a slot was written, which persists the
            // migrated flag.
            SaveData();
        }

        // Backward-compat API — interně se směruje na DataModel.
        public void SaveStoryProgress(int currentLevelIndex)
        {
            // Updates the active slot file first, then the central file.
            model.STORY_CURRENT_LEVEL_INDEX = currentLevelIndex;
            WriteActiveSlot();
            SaveData();
        }

        public int LoadStoryProgress()
        {
            return model.STORY_CURRENT_LEVEL_INDEX;
        }

        /// <summary>Reset story progressu pro debug. Smaže sloty, inventář a objevené bonusy v DataModel.</summary>
        public void ResetStoryProgress()
        {
            // Each DeleteSlot call also saves and clears the active slot if it matches.
            // SAVE_SLOTS_MIGRATED stays set, so the next LoadAll doesn't migrate again.
            for (int slot = 1; slot <= SaveSlotData.SlotCount; slot++)
                DeleteSlot(slot);
            model.PLAYER_INVENTORY = new List<string>();
            model.DISCOVERED_BONUSES = new List<int>();
            SaveData();
        }

        public void Load(Section section)
        {
            Utils.Debug.DebugGameUtils.LogPersistence("load section " + section.ToString());
            // Only SETTINGS does any work here, and it needs SoundManager.Instance to exist at
            // that point. Undefined section values throw.
            switch (section) {
            case Section.SETTINGS:
                ApplyRuntimeDisplaySettings(model);
                SoundManager.Instance.MuteMusic(model.SETTINGS_MUTE_MUSIC);
                SoundManager.Instance.MuteSound(model.SETTINGS_MUTE_SOUND);
                OptionsRuntime.ApplyLoadedSettings();
                Stats.GameStats.ApplyConsentFromSettings();
                break;
            case Section.USER:
            case Section.GAME:
            case Section.WORLD:
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(section), section, null);
            }
        }

        public static void ApplyRuntimeDisplaySettings(DataModel settings)
        {
            // vSyncCount is clamped to Unity's accepted 0..4 range.
            QualitySettings.vSyncCount = Mathf.Clamp(settings.SETTINGS_VSYNC_COUNT, 0, 4);
            Application.runInBackground = settings.SETTINGS_RUN_IN_BACKGROUND;
        }

        public void Save(Section section)
        {
            Utils.Debug.DebugGameUtils.LogPersistence("save section " + section.ToString());
            switch (section) {
            case Section.SETTINGS: {
                // At runtime the frame-rate index lives on the menu's static field, so it is
                // copied into the model before writing. SaveAll therefore writes the whole file
                // once per section.
                model.SETTINGS_FPS = Screen.Screens.MainMenuScreen.fpsIndex;
                SaveData();
                break;
            }
            case Section.USER:
            case Section.GAME:
            case Section.WORLD:
                SaveData();
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(section), section, null);
            }
        }

        void SaveData() {
            // Write failures are logged and swallowed, so callers go on with the in-memory model.
            // The loading indicator pulses only after a successful write.
            try {
                SaveFormat.Write(GetDataFileNamePath(), model);
                Utils.Debug.DebugGameUtils.LogPersistence("SAVED data to path " + GetDataFileNamePath() + ", model.USER_UID=" + model.USER_UID);
                UI.LoadingIndicator.Pulse();
            } catch (Exception e) {
                Utils.Debug.DebugUtils.LogError("PersistenceManager.SaveData().Exception: " + e, e);
            }
        }

        void LoadData(string path = null) {
            path = path != null ? path : GetDataFileNamePath();
            // The model is reset to defaults first, so a missing file, a null read result or a
            // failed read all leave a fresh default model.
            this.model = new DataModel();
            if (!System.IO.File.Exists(path)) {
                Utils.Debug.DebugGameUtils.LogPersistence("LOADING data: file " + path + " doesn't exist!");
                return;
            }
            try {
                DataModel loaded = SaveFormat.Read(path, new DataModel());
                if (loaded != null) this.model = loaded;
                Utils.Debug.DebugGameUtils.LogPersistence("LOADED data from path " + path + ", model.USER_UID=" + this.model.USER_UID);
                UI.LoadingIndicator.Pulse();
            } catch (Exception e) {
                Utils.Debug.DebugUtils.LogError("PersistenceManager.LoadData().Exception: " + e, e);
                // Keep a copy of the unreadable file so the next save with defaults does not destroy it.
                try {
                    // The .bak copy is overwritten on each failed load.
                    System.IO.File.Copy(path, path + ".bak", true);
                } catch (Exception copyException) {
                    Utils.Debug.DebugUtils.LogError("PersistenceManager.LoadData().Copy.Exception: " + copyException, copyException);
                }
            }
        }

        string GetDataFileNamePath() {
            // A product name "Game" gives Game_settings.dat under persistentDataPath.
            string fileName = Application.productName + "_" + DATA_FILE_NAME;
            return System.IO.Path.Combine(Application.persistentDataPath, fileName);
        }

        public void DeleteAll() {
            // Only the file is deleted. The in-memory model and the slot files are unchanged, and
            // the next SaveData writes the file again.
            System.IO.File.Delete(GetDataFileNamePath());
        }

        public void SaveAll() {
            foreach (Section section in System.Enum.GetValues(typeof(Section))) {
                Save(section);
            }
        }

        /// <summary>
        /// The declaration order is the order in which LoadAll and SaveAll process sections.
        /// </summary>
        public enum Section {
            USER,
            GAME,
            SETTINGS,
            WORLD,
        }

        [Serializable]
        public class Credentials
        {
            public string USER_UID;
            public string FB_ID;
            public string DEVICE_ID;

            public Credentials(string userId, string fbId, string deviceId)
            {
                this.USER_UID = userId;
                this.FB_ID = fbId;
                this.DEVICE_ID = deviceId;
            }
        }

        [Serializable]
        public class DataModel
        {
            public string USER_UID;
            public string FB_ID;
            public string DEVICE_ID;
            public string USER_NICK;
            public bool RESET_TUTORIAL;
            public string MID;
            public string GAME_GSID;
            public long? GAME_LAST_SEQUENCE;
            public long? GAME_NEXT_SEQUENCE;
            public bool GAME_IS_HOST;
            public bool SETTINGS_MUTE_MUSIC;
            public bool SETTINGS_MUTE_SOUND;
            public bool SETTINGS_MUTE_SPEECH;
            public int SETTINGS_RESOLUTION_WIDTH;
            public int SETTINGS_RESOLUTION_HEIGHT;
            // OPTIONAL: nova nastaveni, kvuli existujicim savum
            [OptionalField] public bool SETTINGS_FLYING_BACKGROUND_OFF;
            [OptionalField] public bool SETTINGS_OPPONENT_VOICES_OFF;
            /// <summary>
            /// For each VHS strength, 0 means use the OptionsDefaults value; see
            /// OptionsState.EncodeStrength.
            /// </summary>
            [OptionalField] public int SETTINGS_VHS_COLOR;
            [OptionalField] public int SETTINGS_VHS_NOISE;
            [OptionalField] public int SETTINGS_VHS_TRACKING;
            [OptionalField] public int SETTINGS_VHS_FADE;
            [OptionalField] public int SETTINGS_VHS_SCANLINES;
            [OptionalField] public int SETTINGS_VHS_SCAN_THICKNESS;
            [OptionalField] public int SETTINGS_VHS_ROLL;
            [OptionalField] public bool SETTINGS_AUTO_DIALOGS;
            public bool SETTINGS_DIALOG_INSTANT_TEXT;
            [OptionalField] public bool SETTINGS_SYSTEM_CURSOR;
            [OptionalField] public int SETTINGS_CURSOR_STYLE;
            public int SETTINGS_SPEAKER_MODE;
            public float SETTINGS_MASTER_VOLUME = 1F;
            public float SETTINGS_SFX_VOLUME = 0.5F;
            public float SETTINGS_MUSIC_VOLUME = 0.5F;
            public float SETTINGS_SPEECH_VOLUME = 1F;
            public FullScreenMode SETTINGS_WINDOW_MODE = FullScreenMode.FullScreenWindow;
            public bool SETTINGS_RUN_IN_BACKGROUND = true;
            /// <summary>
            /// True by default, so VHS starts disabled for a model that doesn't set it.
            /// </summary>
            [OptionalField] public bool SETTINGS_VHS_OFF = true;
            public int SETTINGS_VSYNC_COUNT = 1;
            [OptionalField] public bool SETTINGS_MUTE_IN_BACKGROUND;
            public float SETTINGS_BRIGHTNESS = 1F;
            public int SETTINGS_MONITOR_INDEX;
            public int KEYBIND_MOVE_NEXT = -1;
            public int KEYBIND_MOVE_PREV = -1;
            public int KEYBIND_CONFIRM = -1;
            public int KEYBIND_CANCEL = -1;
            [OptionalField] public int SETTINGS_INPUT_MODE;
            [OptionalField] public List<int> KEYBINDS = new List<int>();
            [OptionalField] public List<int> KEYBINDS_PAD = new List<int>();
            public int KEYBIND_MOVE_NEXT_2 = -1;
            public int KEYBIND_MOVE_PREV_2 = -1;
            public int KEYBIND_CONFIRM_2 = -1;
            public int KEYBIND_CANCEL_2 = -1;
            public bool SETTINGS_DO_NOT_TRACK = false;
            [OptionalField] public int SETTINGS_ANALYTICS_CONSENT;
            [OptionalField] public bool DEMO_INTRO_SHOWN;
            /// <summary>
            /// An index into Init.targetFPSs, not a frame rate. It is -1 when the default rate
            /// isn't in that array, and ApplyLoadedSettings replaces that value.
            /// </summary>
            public int SETTINGS_FPS = Array.IndexOf(Init.targetFPSs, OptionsDefaults.TargetFrameRate);
            public string WORLD;
            public Dictionary<string, Credentials> OTHER_SERVERS_CREDENTIALS = new Dictionary<string, Credentials>();
            public List<string> USER_FINISHED_TUTORIAL_SEGMENTS = new List<string>();
            /// <summary>
            /// It has no initializer, so it stays null until DiscoverBonus creates it, and its
            /// readers guard against null.
            /// </summary>
            [OptionalField] public List<int> DISCOVERED_BONUSES;
            public int STORY_CURRENT_LEVEL_INDEX = 0;
            // OPTIONAL: Save System (multi-slot)
            [OptionalField] public int  ACTIVE_SAVE_SLOT;
            [OptionalField] public bool SAVE_SLOTS_MIGRATED;
            /// <summary>
            /// Carried into and out of slot files by WriteActiveSlot and LoadSlot.
            /// </summary>
            [OptionalField] public double PLAY_SECONDS;
            public List<string> PLAYER_INVENTORY = new List<string>();
        }
    }
}
