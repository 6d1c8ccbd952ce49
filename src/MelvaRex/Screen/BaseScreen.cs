using System;
using System.Collections;
using MelvaRex.Controls;
using MelvaRex.Sound;
using MelvaRex.UI;
using MelvaRex.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace MelvaRex.Screen
{
	/// <summary>
	/// Zaklad vsech obrazovek, ktere prepina ScreenManager. Poradi volani pri prechodu:
	/// BeforeTransition (stara), ApplyBackground, PlayExit (stara), Hide + Clear (stara),
	/// Show a Init (nova), AfterTransition (nova). Awake tu neni, obrazovky si deklaruji vlastni.
	/// </summary>
	public abstract class BaseScreen : MonoBehaviour
	{
		public enum Type
		{
			SPLASH_SCREEN,
			MAIN_MENU,
			GAME,
			HISCORE,
			REPLAY,
			CREDITS,
			HELP,
			LEVEL_EDITOR
		}

		public abstract Type type { get; }

		[Header("Pozadi")]
		[Tooltip("Textura hvezd pozadi, kterou obrazovka pouzije, kdyz nema vlastni.")]
		public Texture backgroundParticles;
		public Color backgroundParticlesTint = Color.white;

		[Tooltip("Jak dlouho (s) prilita obsah obrazovky po dokonceni prechodu.")]
		public float screenFlyDuration = 0.35f;

		private Coroutine _flyRoutine;

		public virtual void Show()
		{
			gameObject.SetActive(true);
			if (WantsButtonClickSfx)
				WireButtonClickSfx();
		}

		public virtual void Hide()
		{
			gameObject.SetActive(false);
		}

		/// <summary>Uklid po odchodu z obrazovky (vola se po Hide).</summary>
		public virtual void Clear()
		{
			if (_flyRoutine != null)
			{
				StopCoroutine(_flyRoutine);
				_flyRoutine = null;
			}
		}

		/// <summary>Priprava obrazovky; completed se musi zavolat, jinak prechod ceka na pojistku.</summary>
		public virtual void Init(Action completed)
		{
			completed?.Invoke();
		}

		public virtual void BeforeTransition()
		{
		}

		/// <summary>Po prechodu prileti obsah (ResolveScreenFlyContent), pak OnScreenEnterFinished.</summary>
		public virtual void AfterTransition()
		{
			RectTransform content = ResolveScreenFlyContent();
			if (content == null || !isActiveAndEnabled)
			{
				OnScreenEnterFinished();
				return;
			}
			if (_flyRoutine != null) StopCoroutine(_flyRoutine);
			_flyRoutine = StartCoroutine(FlyContentIn(content));
		}

		/// <summary>Pozadi teto obrazovky: hvezdy a jejich barva pres BackgroundMorph.</summary>
		public virtual void ApplyBackground()
		{
			if (BackgroundMorph.Instance != null && backgroundParticles != null)
				BackgroundMorph.Instance.MorphParticles(backgroundParticles, false, false, backgroundParticlesTint);
		}

		/// <summary>Odchodova animace; bez ni se completed vola hned.</summary>
		public virtual void PlayExit(Action completed)
		{
			completed?.Invoke();
		}

		/// <summary>
		/// Zpet (klavesa Zpet / prave tlacitko mysi) jen na aktivni obrazovce mimo prechod; obrazovka
		/// otevrena nad ni (Options nad hrou) ho dostane, kdyz ho aktivni obrazovka nechce.
		/// </summary>
		protected virtual void Update()
		{
			if (!WantsBackButtonHandling || !KeyBinds.AllowsBack())
				return;
			ScreenManager screens = Singleton<ScreenManager>.Instance;
			BaseScreen current = screens != null ? screens.GetCurrentScreen() : null;
			if (screens != null && (!screens.backButtonEnabled || current != this && (current == null || current.WantsBackButtonHandling)))
				return;
			if (!KeyBinds.WasPressed(InputActionId.MenuCancel))
				return;
			if (MouseBackBlocked && KeyBinds.WhoPressedIgnoringGate(InputActionId.MenuCancel) == KeyBinds.PressSource.MouseOnly)
				return;
			HandleBackButton();
		}

		protected virtual void OnEnable()
		{
			if (Singleton<LocalizationManager>.Instance != null)
				Singleton<LocalizationManager>.Instance.OnLanguageChanged += RefreshLocalizedTexts;
		}

		protected virtual void OnDisable()
		{
			// Behem ukoncovani uz LocalizationManager nevznika znovu (Instance vraci null).
			if (Singleton<LocalizationManager>.Instance != null)
				Singleton<LocalizationManager>.Instance.OnLanguageChanged -= RefreshLocalizedTexts;
		}

		/// <summary>Vychozi Zpet vrati hlavni menu.</summary>
		protected virtual void HandleBackButton()
		{
			if (type != Type.MAIN_MENU && Singleton<ScreenManager>.Instance != null)
				Singleton<ScreenManager>.Instance.SwitchScreen(Type.MAIN_MENU);
		}

		protected virtual bool WantsBackButtonHandling => true;

		/// <summary>Kdyz true, prave tlacitko mysi na teto obrazovce zpet nevraci.</summary>
		protected virtual bool MouseBackBlocked => false;

		/// <summary>Kdyz true, Show prida vsem tlacitkum obrazovky zvuk kliknuti.</summary>
		protected virtual bool WantsButtonClickSfx => true;

		/// <summary>Znovu vyplni texty po zmene jazyka.</summary>
		protected virtual void RefreshLocalizedTexts()
		{
		}

		/// <summary>Obsah, ktery po prechodu prileti; null = bez priletu.</summary>
		protected virtual RectTransform ResolveScreenFlyContent() => null;

		protected virtual void OnScreenEnterFinished()
		{
		}

		protected void PlayMenuMusic()
		{
			if (Singleton<ScreenMusicPlayer>.Instance != null && GameSounds.Instance != null)
				Singleton<ScreenMusicPlayer>.Instance.Play(GameSounds.Instance.menuMusic, true);
		}

		private void WireButtonClickSfx()
		{
			foreach (Button button in GetComponentsInChildren<Button>(true))
			{
				// Znacka brani dvojimu zvuku, kdyz uz tlacitko zvuk ma.
				if (button.GetComponent<ButtonSfxWiredMarker>() != null)
					continue;
				button.gameObject.AddComponent<ButtonSfxWiredMarker>();
				button.onClick.AddListener(() =>
				{
					if (UiSfx.Instance != null)
						UiSfx.Instance.PlayClick();
				});
			}
		}

		private IEnumerator FlyContentIn(RectTransform content)
		{
			EntranceEffect effect = content.GetComponent<EntranceEffect>();
			if (effect == null)
			{
				effect = content.gameObject.AddComponent<EntranceEffect>();
				effect.Configure(EntranceEffect.SlideFrom.Bottom, content.rect.height * 0.25f, screenFlyDuration);
			}
			effect.SnapToEntryStart();
			yield return effect.PlayIn();
			_flyRoutine = null;
			OnScreenEnterFinished();
		}
	}
}
