/*
 * Fills one card of the bonus help screen from a bonus type index. A discovered bonus gets its
 * icon and its localized name and description in bright colors. An undiscovered one gets the
 * unknown icon, a fixed "? ? ?" name and a generic locked text, all dimmed. Discovery is read from
 * PersistenceManager and texts from LocalizationManager, both through Singleton.
 * LocalizationKeyFor supplies the key segment used in every bonus.<key>.* lookup, and
 * IsVisibleInHelp is a separate filter callers can apply before binding a card.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using MelvaRex.Utils;

namespace MelvaRex.UI
{
    /// <summary>
    /// Jedna karta v napovede bonusu.
    /// Objeveny bonus ukaze ikonu, nazev a popis; neobjeveny jen "?" a
    /// <c>help.bonus_locked</c>.
    /// </summary>
    public class BonusHelpCard : MonoBehaviour
    {
        [SerializeField] private Image iconImage;
        [SerializeField] private TextMeshProUGUI nameText;
        [SerializeField] private TextMeshProUGUI descriptionText;

        [Tooltip("Volitelne: ramecek/pozadi karty - u zamcene se ztlumi.")]
        [SerializeField] private Image frameImage;

        [Header("Barvy")]
        [SerializeField] private Color unlockedNameColor = new Color(1f, 0.82f, 0.35f);
        [SerializeField] private Color lockedNameColor = new Color(0.45f, 0.55f, 0.7f);
        [SerializeField] private Color unlockedDescColor = new Color(0.35f, 0.7f, 1f);
        [SerializeField] private Color lockedDescColor = new Color(0.4f, 0.48f, 0.62f);

        [Tooltip("Jak moc se ztlumi ikona a ramecek u jeste neobjeveneho bonusu.")]
        [SerializeField, Range(0f, 1f)] private float lockedDim = 0.45f;

        /// <summary>
        /// Jaky lokalizacni klic (<c>bonus.&lt;klic&gt;.*</c>) ma bonus daneho typu.
        /// </summary>
        public static string LocalizationKeyFor(int bonusTypeIndex)
        {
            // Five spells have fixed keys and any other index falls to the matrix effect check. An
            // index that is neither returns null, which leaves the card's name and description
            // empty.
            switch (bonusTypeIndex)
            {
                case (int)BonusSpell.BiggestNumber: return "ultimate";
                case (int)BonusSpell.Bomb: return "bomb";
                case (int)BonusSpell.Diamond: return "diamond";
                case (int)BonusSpell.Tnt: return "tnt";
                case (int)BonusSpell.Teleport: return "teleport";
            }

            return LevelData.IsMatrixEffectBonus(bonusTypeIndex) ? LevelData.MatrixEffectKey(bonusTypeIndex) : null;
        }

        /// <summary>
        /// V demo se ukazuji jen bonusy, ktere jsou v hlavnim scenari.
        /// </summary>
        public static bool IsVisibleInHelp(int bonusTypeIndex, bool demo, StoryModeManager story)
        {
            // Outside demo every bonus is visible; in demo a missing story manager hides them all.
            return !demo || (story != null && story.IsBonusInStory(bonusTypeIndex));
        }

        public void Bind(int bonusTypeIndex, Sprite[] bonusIcons, Sprite unknownIcon)
        {
            var persistence = Singleton<PersistenceManager>.Instance;
            // A missing PersistenceManager counts as undiscovered, so the card shows the locked
            // state instead of throwing.
            var discovered = persistence != null && persistence.IsBonusDiscovered(bonusTypeIndex);
            var translations = Singleton<LocalizationManager>.Instance;
            var key = LocalizationKeyFor(bonusTypeIndex);

            if (discovered)
            {
                // A null icon array or an out-of-range index falls back to unknownIcon, and the
                // image is hidden when neither sprite exists.
                var icon = bonusIcons != null && bonusTypeIndex >= 0 && bonusTypeIndex < bonusIcons.Length
                    ? bonusIcons[bonusTypeIndex]
                    : null;

                if (iconImage != null)
                {
                    iconImage.sprite = icon != null ? icon : unknownIcon;
                    iconImage.color = Color.white;
                    iconImage.preserveAspect = true;
                    iconImage.useSpriteMesh = true;
                    iconImage.enabled = iconImage.sprite != null;
                    BonusIdleAnimation.Apply(iconImage.gameObject, bonusTypeIndex);
                }

                if (nameText != null)
                {
                    // Without a key or a LocalizationManager the name is blanked rather than left
                    // over from a previous binding, which matters when a card is rebound.
                    nameText.text = key != null && translations != null ? translations.Get($"bonus.{key}.tooltip_name") : "";
                    nameText.color = unlockedNameColor;
                }

                if (descriptionText != null)
                {
                    var text = "";
                    if (key != null && translations != null)
                    {
                        // V napovede dlouhy popis, kdyz chybi, tak popis z tooltipu.
                        var helpKey = $"bonus.{key}.help_desc";
                        text = translations.Get(helpKey);
                        // A lookup result equal to the key itself is treated as a missing
                        // translation, so the shorter tooltip_desc text is used instead.
                        if (text == helpKey)
                        {
                            text = translations.Get($"bonus.{key}.tooltip_desc");
                        }
                    }

                    descriptionText.text = text;
                    descriptionText.color = unlockedDescColor;
                }
            }
            else
            {
                if (iconImage != null)
                {
                    iconImage.sprite = unknownIcon;
                    // Only alpha is dimmed; with the default lockedDim of 0.45 the placeholder
                    // icon draws at 45 percent opacity.
                    iconImage.color = new Color(1f, 1f, 1f, lockedDim);
                    iconImage.preserveAspect = true;
                    iconImage.useSpriteMesh = true;
                    iconImage.enabled = unknownIcon != null;
                    // Passes -1 rather than the bonus index, so the locked card does not carry the
                    // real bonus type into the animation call.
                    BonusIdleAnimation.Apply(iconImage.gameObject, -1);
                }

                if (nameText != null)
                {
                    nameText.text = "? ? ?";
                    nameText.color = lockedNameColor;
                }

                if (descriptionText != null)
                {
                    // Zamceny bonus NESMI vysvetlovat, co dela.
                    descriptionText.text = translations != null ? translations.Get("help.bonus_locked") : "";
                    descriptionText.color = lockedDescColor;
                }
            }

            if (frameImage != null)
            {
                var c = frameImage.color;
                // The frame keeps its own color, and only its alpha switches between fully opaque
                // and lockedDim.
                c.a = discovered ? 1f : lockedDim;
                frameImage.color = c;
            }
        }
    }
}
