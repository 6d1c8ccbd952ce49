/*
 * Keeps one screen per type, taken from the children of this object, and moves between them with
 * at most one switch running at a time. Init registers the screens, hides all but the start
 * screen, starts the first switch and starts a watchdog for the startup overlay. SwitchScreen
 * enters the transition state, which also stops raycasts through a CanvasGroup on this object. The
 * chosen path runs the old screen's BeforeTransition and hide, then the new screen's Show and
 * Init, then records the new active type, returns to READY and calls AfterTransition. Server
 * synchronization mode saves and disables the back-button and swipe flags while a sync popup is
 * shown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MelvaRex.UI;
using MelvaRex.Utils;
using MelvaRex.Utils.Debug;
using UnityEngine;
using UnityEngine.UI;

namespace MelvaRex.Screen
{
	public class ScreenManager : Singleton<ScreenManager>
	{
		public BaseScreen.Type startScreenType = BaseScreen.Type.SPLASH_SCREEN;

		/// <summary>
		/// Filled once in Init with one entry per screen type; every lookup by type below uses the
		/// dictionary indexer, so a type that was never registered throws KeyNotFoundException.
		/// </summary>
		private readonly Dictionary<BaseScreen.Type, BaseScreen> screensMap = new Dictionary<BaseScreen.Type, BaseScreen>();
		public bool backButtonEnabled = true;
		public bool transitionEnabled = true;
		public bool swipeEnabled = true;
		[Tooltip("Pojistka: nejpozdeji za tolik sekund po startu se cerna startovni zaclona odkryje, i kdyby se prvni obrazovka nenacetla.")]
		public float startupOverlayWatchdogSeconds = 8f;
		[Tooltip("Nejdelsi cekani na dokonceni Init() nove obrazovky, nez se prechod dokonci i tak (pojistka proti zaseknuti).")]
		public float maxInitWaitSeconds = 5f;
		
		/// <summary>
		/// Null until the first switch finishes. During a switch it still holds the previous
		/// screen, so ScreenShow reports it as screenFrom and the log lines name it as the source.
		/// </summary>
		private BaseScreen.Type? activeScreenType;
		
		private enum State { READY, TRANSITION }
		
		public enum TransitionType
		{
			IMMEDIATE = 0,
			FADE,
			BLEND
		}
		
		/// <summary>
		/// READY lets switches, quits and swipes start; TRANSITION rejects them. It is changed only
		/// through SetState so the input block stays in step.
		/// </summary>
		private State state;
		public TransitionType transitionType;
		public TransitionOverlay transitionOverlay;
		private SyncMenuPopup syncPopup;
		public bool serverSynchronization;
		private bool backButtonEnabledOld;
		private bool swipeEnabledOld;
		
		/// <summary>
		/// Polled by Update together with CanSwitchScreen; canSwitchScreenCompleted runs on the
		/// first frame both hold.
		/// </summary>
		private bool waitForSwitchableScreen;
		private Action canSwitchScreenCompleted;
		private GameObject _starFieldBackground2;
		private BaseScreen.Type? _returnTarget;   // kam po slotu navazat (StarLines)
		private bool _returnEntry;                // prisel jsem ze slotu (cerstve otevreni)
		/// <summary>
		/// Cached CanvasGroup on this object; RefreshInputBlock finds it or adds it on first use.
		/// </summary>
		private CanvasGroup _inputBlockGroup;

		public static event OnScreenHiddenDelegate OnScreenHiddenEvent;
		public static event OnScreenSwitchedAfterTransitionDelegate OnScreenSwitchedAfterTransitionEvent;
		public static event OnScreenSwitchedDelegate OnScreenSwitchedEvent;
		
		// Delegaty udalosti
		public delegate void OnScreenSwitchedDelegate(BaseScreen.Type? screenFrom, BaseScreen.Type screenTo);
		public delegate void OnScreenSwitchedAfterTransitionDelegate(BaseScreen.Type screen);
		public delegate void OnScreenHiddenDelegate(BaseScreen.Type screen);


		private void Update()
		{
			if (waitForSwitchableScreen)
			{
				if (CanSwitchScreen())
				{
					// The flag is cleared before the callback runs, so the callback fires once
					// even if it starts a new transition.
					waitForSwitchableScreen = false;
					canSwitchScreenCompleted.Invoke();
				}
			}
		}

		//*************************************************************************************
		//** Synchronization
		//*************************************************************************************
		
		public void EnableServerSynchronization(bool force = false, bool invisible = false)
		{
			// Returns when sync is already on, so the saved flags are not overwritten with the
			// already-disabled values. A GAME screen also blocks it unless force is set.
			if (serverSynchronization || (GetCurrentScreen()?.type == BaseScreen.Type.GAME && !force))
				return;
			
			DebugUtils.Log("}}} ENABLE Server Synchronization {{{");
			
			serverSynchronization = true;
			
			backButtonEnabledOld = backButtonEnabled;
			backButtonEnabled = false;
			
			swipeEnabledOld = swipeEnabled;
			swipeEnabled = false;
			
			syncPopup = Instantiate(Singleton<ResourcesManager>.Instance.GetPrefab<SyncMenuPopup>());
			if (invisible)
				syncPopup.HideIcon();
		}
		
		public void DisableServerSynchronization()
		{
			DebugUtils.Log("}}} DISABLE Server Synchronization {{{");
			
			// The flags are restored only if sync was on; a second Disable call leaves the current
			// flags alone and only clears state.
			if (serverSynchronization)
			{
				backButtonEnabled = backButtonEnabledOld;
				swipeEnabled = swipeEnabledOld;
			}

			if (syncPopup != null)
				Destroy(syncPopup.gameObject);
			serverSynchronization = false;
		}
		
		private void OnUserLogged()
		{
		}


		//*************************************************************************************
		//** Screens switching
		//*************************************************************************************
		
		public bool CanSwitchScreen()
		{
			return transitionEnabled && state == State.READY;
		}

		private void ScreenHide(BaseScreen screen, bool clear = true)
		{
			// Audio is stopped before Hide, so the outgoing screen's sounds do not carry into the
			// next one.
			if (UiSfx.Instance != null)
				UiSfx.Instance.StopSound();
			
			screen.Hide();
			OnScreenHiddenEvent?.Invoke(screen.type);
			// Init passes clear false, so screens hidden at startup keep their content; switches
			// clear the screen they leave.
			if (clear)
				screen.Clear();
		}
		
		private void ScreenShow(BaseScreen screen)
		{
			screen.Show();
			OnScreenSwitchedEvent?.Invoke(activeScreenType, screen.type);
		}
		
		public void Init()
		{
			try
			{
				// Wrapped on its own so an overlay failure still lets the screens register and the
				// first screen appear.
				transitionOverlay.Init();
			}
			catch (Exception e)
			{
				DebugUtils.LogError("ScreenManager Init (zaclona) error:" + e);
			}
			
			BaseScreen[] screens = gameObject.GetComponentsInChildren<BaseScreen>(true);
			
			foreach (BaseScreen screen in screens)
			{
				// With duplicate types the first screen found keeps the slot and later ones are
				// only logged.
				if (screensMap.ContainsKey(screen.type))
					DebugUtils.LogError("ScreenManager: dve obrazovky maji stejny typ " + screen.type +
						" ('" + screensMap[screen.type].name + "' a '" + screen.name + "') - pouzije se ta prvni.");
				else
					screensMap.Add(screen.type, screen);
			}
			
			// Hide all screens (pull on wrong screen don't hide it in screen state)
			foreach (BaseScreen screen in screens)
			{
				// The start screen is left untouched because the switch below shows it.
				if (screen.type == startScreenType) continue;
				
				try
				{
					ScreenHide(screen, false);
				}
				catch (Exception e)
				{
					DebugUtils.LogError("ScreenManager Init: schovani " + screen.name + " selhalo: " + e);
				}
			}
			
			try
			{
				if (screensMap.ContainsKey(startScreenType))
					SwitchScreen(startScreenType, TransitionType.BLEND);
				else
					DebugUtils.LogError("ScreenManager Init: startovni obrazovka " + startScreenType +
						" ve scene neni!");
			}
			catch (Exception e)
			{
				DebugUtils.LogError("ScreenManager Init: zobrazeni prvni obrazovky selhalo: " + e);
			}
			
			// Pojistka: kdyby se prvni obrazovka nenacetla, stejne se odkryje startovni zaclona
			StartCoroutine(StartupOverlayWatchdog());
		}
		
		private IEnumerator StartupOverlayWatchdog()
		{
			float waited = 0f;
			// Time is counted in unscaled seconds, so a paused timeScale cannot stall the
			// watchdog. With the default of 8 the overlay is forced open after about 8 real
			// seconds if it is still active.
			while (waited < startupOverlayWatchdogSeconds)
			{
				// Exits as soon as the overlay is gone or hidden, which is the normal case after
				// the first switch finishes.
				if (transitionOverlay == null || !transitionOverlay.gameObject.activeSelf)
					yield break;   // zaclona se odkryla behem prechodu - vse v poradku
				
				waited += Time.unscaledDeltaTime;
				yield return null;
			}
			
			if (transitionOverlay != null && transitionOverlay.gameObject.activeSelf)
			{
				DebugUtils.LogError("[ScreenManager] Startovni zaclona se po " + startupOverlayWatchdogSeconds +
					" s sama neodkryla (aktivni obrazovka: " + GetActiveScreenTypeString() + ", stav: " + state +
					") - odkryvam ji pojistkou. Chyba vyse v konzoli rika proc.");
				yield return StartCoroutine(transitionOverlay.FadeAlphaRoutine(1f, 0f));
				transitionOverlay.Deactivate();
			}
		}
		
		private void SwitchScreenImmediate(BaseScreen.Type type)
		{
			try
			{
				// Hide and Init run synchronously here; AfterInitImmediate completes the switch
				// from the Init callback or from the catch when Init throws.
				if (activeScreenType.HasValue)
				{
					screensMap[activeScreenType.Value].BeforeTransition();
					ScreenHide(screensMap[activeScreenType.Value]);
				}
				
				RefreshGlobalStarFieldVisibility(type);
				ScreenShow(screensMap[type]);
				
				try
				{
					screensMap[type].Init(() => { AfterInitImmediate(type); });
				}
				catch (Exception e)
				{
					AfterInitImmediate(type);
					DebugUtils.LogError("ScreenManager SwitchScreenImmediate error:" + e);
				}
			}
			catch (Exception e)
			{
				DebugUtils.LogError("ScreenManager SwitchScreenImmediate error:" + e);
			}
		}
		
		private void AfterInitImmediate(BaseScreen.Type type)
		{
			DebugGameUtils.LogScreen("Finishing immediate switching from screen " + GetActiveScreenTypeString() + " to " + type);
			
			// activeScreenType changes only after Init, so the log line above still names the old
			// screen.
			activeScreenType = type;
			SetState(State.READY);
			screensMap[type].AfterTransition();
			OnScreenSwitchedAfterTransitionEvent?.Invoke(type);
			
			DebugGameUtils.LogScreen("Finished immediate switching to screen " + type);
		}
		
		private void SwitchScreenFade(BaseScreen.Type type)
		{
			StartCoroutine(SwitchScreenFadeRoutine(type));
		}

		private IEnumerator SwitchScreenFadeRoutine(BaseScreen.Type type)
		{
			if (activeScreenType.HasValue)
				screensMap[activeScreenType.Value].BeforeTransition();
			
			// Pozadi nove obrazovky se nastavi hned, jeste pred vystupni animaci stare obrazovky
			try { screensMap[type].ApplyBackground(); }
			catch (Exception e) { DebugUtils.LogError("ScreenManager ApplyBackground error:" + e); }
			
			// 1) Vystupni animace stare obrazovky (nejdele maxInitWaitSeconds)
			if (activeScreenType.HasValue)
			{
				bool exitDone = false;
				// An exception counts as a finished exit so the loop below does not wait. A
				// callback that never comes is cut off after maxInitWaitSeconds, e.g. 5 real
				// seconds.
				try { screensMap[activeScreenType.Value].PlayExit(() => exitDone = true); }
				catch (Exception e) { exitDone = true; DebugUtils.LogError("ScreenManager PlayExit error:" + e); }
				
				float exitWaited = 0;
				while (!exitDone && exitWaited < maxInitWaitSeconds)
				{
					exitWaited += Time.unscaledDeltaTime;
					yield return null;
				}
			}
			
			// 2) Stara obrazovka mizi, nova se nainicializuje
			if (activeScreenType.HasValue)
				ScreenHide(screensMap[activeScreenType.Value]);
			
			RefreshGlobalStarFieldVisibility(type);
			ScreenShow(screensMap[type]);
			
			bool initDone = false;
			try
			{
				// The same cap applies to Init. Exit and Init can each take up to
				// maxInitWaitSeconds, so with the default of 5 a switch can last about 10 seconds
				// before it completes.
				screensMap[type].Init(() => { initDone = true; });
			}
			catch (Exception e)
			{
				initDone = true; 
				DebugUtils.LogError("ScreenManager SwitchScreenFadeRoutine Init error:" + e);
			}
			
			// Pojistka: kdyby nektera obrazovka Init() nedokoncila, prechod se nezasekne
			float waited = 0;
			while (!initDone && waited < maxInitWaitSeconds)
			{
				waited += Time.unscaledDeltaTime;
				yield return null;
			}
			
			if (!initDone)
				DebugUtils.LogWarning("[ScreenManager] Obrazovka " + type + " nedokoncila Init() do " + maxInitWaitSeconds +
					"s - prechod se dokonci i tak, aby hra nezustala zaseknuta.");
			
			// 3) Konec prechodu
			DebugGameUtils.LogScreen("Finishing transition from screen " + GetActiveScreenTypeString() + " to " + type);
			
			// The active type and READY are set before AfterTransition and the event, so handlers
			// that start another switch are allowed to.
			activeScreenType = type;
			SetState(State.READY);
			screensMap[type].AfterTransition();
			OnScreenSwitchedAfterTransitionEvent?.Invoke(type);
			
			// Je-li zaclona jeste aktivni, odkryje se az tady, kdy je nova obrazovka pripravena
			if (transitionOverlay != null && transitionOverlay.gameObject.activeSelf)
			{
				// The overlay fades at startupFadeSeconds for this reveal only; the previous speed
				// is restored after the fade and deactivation.
				float saved = transitionOverlay.speed;
				transitionOverlay.speed = transitionOverlay.startupFadeSeconds;
				yield return StartCoroutine(transitionOverlay.FadeAlphaRoutine(1f, 0f));
				transitionOverlay.Deactivate();
				transitionOverlay.speed = saved;
			}
			
			DebugGameUtils.LogScreen("Finished transition to screen " + type);
		}
		
		private void SwitchScreenBlend(BaseScreen.Type type)
		{
			if (activeScreenType.HasValue)
				screensMap[activeScreenType.Value].BeforeTransition();
			
			// The overlay is activated and its fade-in is started but not awaited; the new screen
			// is shown and initialised beneath it at the same time.
			transitionOverlay.gameObject.SetActive(true);
			StartCoroutine(transitionOverlay.FadeAlphaRoutine(0, 1));
			
			ScreenShow(screensMap[type]);
			
			try
			{
				screensMap[type].Init(() => { AfterInitBlend(type); });
			}
			catch (Exception e)
			{
				AfterInitBlend(type);
				DebugUtils.LogError("ScreenManager SwitchScreenBlend error:" + e);
			}
		}
		
		private void AfterInitBlend(BaseScreen.Type type)
		{
			DebugGameUtils.LogScreen("Finishing blending from screen " + GetActiveScreenTypeString() + " to " + type);
			
			// The old screen stays visible until the new one has finished Init, then both are
			// swapped while the overlay covers them.
			if (activeScreenType.HasValue)
				ScreenHide(screensMap[activeScreenType.Value]);
			
			activeScreenType = type;
			SetState(State.READY);
			
			// The fade-out runs as its own coroutine, so AfterTransition and the event run while
			// the overlay is still fading.
			StartCoroutine(FadeOutOverlayThenDeactivate());
			
			screensMap[type].AfterTransition();
			OnScreenSwitchedAfterTransitionEvent?.Invoke(type);
			
			DebugGameUtils.LogScreen("Finished blending to screen " + type);
		}

		private IEnumerator FadeOutOverlayThenDeactivate()
		{
			yield return StartCoroutine(transitionOverlay.FadeAlphaRoutine(1, 0));
			transitionOverlay.Deactivate();
		}

		/// <summary>
		/// Synchronizuje viditelnost globalniho StarField2 na pozadi a hru podle aktualni obrazovky.
		/// </summary>
		public void RefreshGlobalStarField()
		{
			if (activeScreenType.HasValue)
				RefreshGlobalStarFieldVisibility(activeScreenType.Value);
		}

		private void RefreshGlobalStarFieldVisibility(BaseScreen.Type type)
		{
			// The lookup result is cached. It searches under this object's root first, then the
			// whole scene by name, and returns quietly if the object exists in neither.
			if (_starFieldBackground2 == null)
			{
				Transform found = transform.root.Find("StarFieldBackground2");
				if (found == null)
				{
					GameObject go = GameObject.Find("StarFieldBackground2");
					if (go != null)
						found = go.transform;
				}
				if (found != null)
					_starFieldBackground2 = found.gameObject;
			}
			if (_starFieldBackground2 == null)
				return;
			
			_starFieldBackground2.SetActive(true);
			
			// Na GAME obrazovce se pozadi pozastavuje spolu s hrou
			StarField starField = _starFieldBackground2.GetComponent<StarField>();
			if (starField != null)
				starField.SetPauseWithGame(type == BaseScreen.Type.GAME);
			OptionsState.ApplyFlyingBackground();
		}
		
		public void SwitchScreen(BaseScreen.Type type, TransitionType transitionType = TransitionType.FADE)
		{
			// Switching to the screen that is already active, or during a transition, is logged
			// and ignored.
			if (activeScreenType == type || !CanSwitchScreen())
			{
				DebugGameUtils.LogScreen("Can't switch screen from " + GetActiveScreenTypeString() + " to " + type + " in state " + state + " by transition " + transitionType);
				return;
			}
			else
			{
				DebugGameUtils.LogScreen("Switching screen from " + GetActiveScreenTypeString() + " to " + type + " by transition " + transitionType);
			}
			
			// TRANSITION is set before dispatch, so input is blocked and overlapping SwitchScreen
			// calls are rejected until the chosen path sets READY again.
			SetState(State.TRANSITION);
			
			switch (transitionType)
			{
				case TransitionType.IMMEDIATE:
					SwitchScreenImmediate(type);
					break;
				case TransitionType.FADE:
					SwitchScreenFade(type);
					break;
				case TransitionType.BLEND:
					SwitchScreenFade(type);
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(transitionType), transitionType, null);
			}
		}
		
		public T GetScreen<T>() where T : BaseScreen
		{
			T tScreen = null;
			// Returns the first screen in the dictionary's enumeration that casts to T; tScreen
			// stays null when none does.
			foreach (BaseScreen screen in screensMap.Values)
			{
				tScreen = screen as T;
				if (tScreen != null)
					break;
			}
			DebugUtils.Assert(tScreen != null, "Action can be performed in " + typeof(T).Name + " only!");
			return tScreen;
		}
		
		public BaseScreen GetScreen(BaseScreen.Type type)
		{
			DebugUtils.Assert(screensMap.ContainsKey(type));
			return screensMap[type];
		}
		
		public BaseScreen GetCurrentScreen()
		{
			// Null before the first switch finishes; callers such as EnableServerSynchronization
			// use ?. for that case.
			return activeScreenType.HasValue ? screensMap[activeScreenType.Value] : null;
		}
		
		public T GetCurrentScreen<T>() where T : BaseScreen
		{
			T screen = GetCurrentScreen() as T;
			DebugUtils.Assert(screen != null, "Action can be performed in " + typeof(T).Name + " only!");
			return screen;
		}
		
		private void SetState(State state)
		{
			DebugGameUtils.LogScreen("STATE => " + state);
			this.state = state;
			// Each state change updates the raycast block, so UI under this object cannot be
			// clicked mid-switch.
			RefreshInputBlock();
		}

		public bool IsTransitioning => state == State.TRANSITION;

		public void SetReturnTarget(BaseScreen.Type type) => _returnTarget = type;

		public BaseScreen.Type TakeReturnTarget(BaseScreen.Type fallback)
		{
			// This is one-shot: the stored target is cleared, so after SetReturnTarget(X),
			// TakeReturnTarget(Y) returns X and the next call returns Y.
			BaseScreen.Type t = _returnTarget.GetValueOrDefault(fallback);
			_returnTarget = null;
			_returnEntry = true;   // StarLines vi, ze prisel ze slotu - cerstve otevreni, ne navrat z popupu
			return t;
		}

		public bool ConsumeReturnEntry()
		{
			// Read-and-clear: the first call after TakeReturnTarget returns true and later calls
			// return false.
			bool value = _returnEntry;
			_returnEntry = false;
			return value;
		}
		
		private void RefreshInputBlock()
		{
			if (_inputBlockGroup == null)
			{
				_inputBlockGroup = GetComponent<CanvasGroup>();
				if (_inputBlockGroup == null)
					_inputBlockGroup = gameObject.AddComponent<CanvasGroup>();
			}

			// blocksRaycasts is false only during TRANSITION; a CanvasGroup with it false stops
			// its children from receiving raycasts.
			_inputBlockGroup.blocksRaycasts = state != State.TRANSITION;
		}
		
		private string GetActiveScreenTypeString()
		{
			return activeScreenType.HasValue ? activeScreenType.Value.ToString() : "NULL";
		}

		public void QuitScreen(Action completed)
		{
			if (!CanSwitchScreen())
			{
				DebugGameUtils.LogScreen("Can't quit screen from " + GetActiveScreenTypeString() + " in state " + state);
				// The callback still runs when the quit is refused, so a caller waiting on it is
				// not left hanging.
				completed?.Invoke();
				return;
			}
			else
			{
				DebugGameUtils.LogScreen("Quitting screen from " + GetActiveScreenTypeString());
			}

			// The state stays TRANSITION after this, so no later switch is accepted. The callback
			// is handed to the overlay's FadeOut.
			SetState(State.TRANSITION);
			transitionOverlay.FadeOut(completed);
		}
		
		public bool CanSwipe()
		{
			// Swiping needs both the swipe flag, which server sync turns off, and a ready state.
			return swipeEnabled && CanSwitchScreen();
		}

		// Sleep Management
		public static void EnableSleep() { UnityEngine.Screen.sleepTimeout = SleepTimeout.SystemSetting; }
		/// <summary>
		/// NeverSleep keeps the display awake; EnableSleep restores the device's own timeout
		/// through SystemSetting.
		/// </summary>
		public static void DisableSleep() { UnityEngine.Screen.sleepTimeout = SleepTimeout.NeverSleep; }
	}
}
