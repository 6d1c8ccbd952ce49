/*
 * Holds one CPU opponent's settings as an asset: identity and portrait, localization, group and
 * music ids, ultimate ability, dialogue, level look and think time. Its helper members read text
 * through the LocalizationManager singleton. When the manager is absent or a key has no entry,
 * they fall back to the text stored in the asset. WillGrantUltimateToPlayer also checks the
 * PersistenceManager singleton to decide whether beating this opponent hands the player an
 * ultimate.
 */
using UnityEngine;
using MelvaRex;
using MelvaRex.Utils;

/// <summary>
/// Jeden soupeř ovládaný CPU. Některé atributy definují chování na obtížnosti a některé jen vzhled.
/// </summary>
[CreateAssetMenu(fileName = "CpuOpponent", menuName = "Number Matrix/Cpu Opponent")]
public class CpuOpponent : ScriptableObject
{
    [Header("Identita")]
    public string opponentName = "CPU";
    public Sprite portrait;

    /// <summary>
    /// Casting the enum gives the angle directly, either 0 or -180.
    /// </summary>
    public float HudPortraitRotationY => (int)hudPortraitRotationY;
    /// <summary>
    /// The dialog angle mirrors the HUD angle: a HUD value of 0 gives -180 in the dialog, and -180
    /// gives 0.
    /// </summary>
    public float DialogPortraitRotationY => (int)hudPortraitRotationY == 0 ? -180 : 0;

    /// <summary>
    /// The enum values are the rotation degrees themselves, which is why the properties above only
    /// cast them.
    /// </summary>
    public enum PortraitRotation { Y0 = 0, YMinus180 = -180 }
    [Tooltip("Rotace Y portretu v HUD (0 nebo -180), at se souper diva doleva na hrace. V dialogu se pouzije vzdy OPACNA hodnota (at se diva doprava na bublinu).")]
    public PortraitRotation hudPortraitRotationY = PortraitRotation.YMinus180;

    /// <summary>
    /// LocalizationKeyPrefix trims and lowercases the id, or the asset name when the id is empty.
    /// For example, " Frosty " gives "opponent.frosty." and an asset named "AngryBaby" gives
    /// "opponent.angrybaby.".
    /// </summary>
    [Tooltip("Klic do lokalizace (XLSX): jmeno = opponent.<id>.name, hlasky = opponent.<id>.intro.0, .win.0, .lose.0, .draw.0 ... Dve verze tehoz protivnika, ktere rikaji totez, mohou mit stejne id. Prazdne = nazev assetu (malymi pismeny). Kdyz klic v XLSX chybi, pouzije se text primo z tohoto assetu.")]
    public string localizationId = "";

    [Tooltip("Spoji vice CpuOpponentu jako RUZNE FORMY/STADIA JEDNOHO stejneho nepritele (napr. 'Baby' a 'Angry Baby' jsou porad ten samy nepritel, jen se meni jeho vzhled/naladu mezi levely). Kdyz dva po sobe jdouci levely maji STEJNE (a neprazdne) enemyGroupId, prechod mezi nimi je PLYNULY - HUD zustava, jen matrix odleta/prileta, a vzhled (barva pozadi, hvezdy, portret) se PLYNULE prebarvi z puvodni na novou hodnotu, misto aby skocil. Kdyz je prazdne, nebo se lisi od predchoziho levelu, bere se to jako UPLNE NOVY nepritel (plny prechod).")]
    public string enemyGroupId = "";

    [Tooltip("Volitelne: SLOZKA hudby (Music/<musicId>), pokud ma byt JINA nez podle speechId/enemyGroupId - umoznuje, aby VICE ruznych protivniku (i z ruznych enemy groups) sdileli STEJNOU hudbu, bez nutnosti mit zvlast adresar hudby pro kazdeho. Prazdne = pouzije se puvodni chovani (speechId, pak enemyGroupId).")]
    public string musicId = "";

    [Header("Ultimate schopnost")]
    [Tooltip("Za kolik SVYCH tahu bude ultimate pripravena (cooldown na zacatku hry, kazdy CPU tah se snizi o 1). Ruzni protivnici mohou mit ruznou rychlost. HODNOTA -1 = tenhle protivnik ULTIMATE VUBEC NEMA (ikonka v HUD se ani nezobrazi).")]
    public int ultimateCooldownTurns = 10;
    [Tooltip("Ikonka ultimate v CPU HUD, SPECIFICKA pro tohoto protivnika (misto vychozi hvezdicky). Kdyz prazdne, pouzije se vychozi sprite jiz nastaveny na ikonce ve scene.")]
    public Sprite ultimateIconSprite;
    /// <summary>
    /// Passed with the ultimate bonus type index to GetBonusTooltip in UltimateTooltip.
    /// </summary>
    [Tooltip("ID teto ultimate schopnosti - klic do lokalizace: bonus.ultimate.<id>.tooltip_name a .tooltip_desc. Kazdy souper ma typicky svou vlastni ultku, takze staci vyplnit id a dopsat ty dva klice (napr. 'frosty' u Ledove kralovny). Prazdne = pouzije se obecna ultimate (bonus.ultimate.*). Plati to i pro ultku lezici na desce jako bonus.")]
    public string ultimateId = "";
    /// <summary>
    /// UltimateTooltip shows this when localization gives no name. If this is empty too, it shows
    /// "Ultimate".
    /// </summary>
    [Tooltip("ZALOZNI nazev ultimate, kdyz pro ni jeste neni lokalizace (viz ultimateId vyse). Zobrazuje se pod flaskou v animaci 'ziskani predmetu' a v tooltipech. Radeji vypln ultimateId a lokalizuj - tohle je jen zachranna sit.")]
    public string ultimateName = "BABY RAGE";
    [Tooltip("Zvuk zamichani dlazdic - SPECIFICKY pro tohoto protivnika (kazdy muze mit jiny 'rozhozeni' zvuk).")]
    public AudioClip ultimateShuffleSound;
    [Tooltip("KDY CPU pouzije svou ultimate:\nZAPNUTO = HNED - je pripravena uz od zacatku hry (cooldown se ignoruje) a CPU ji bezpodminecne pouzije svuj PRVNI tah. Pro 'crazy' protivniky, co useknou hru rozhazovanim hned zkraje.\nVYPNUTO = ROZHODNE SE AI - ceka na cooldown a pak si sama vybere spravnou chvili: kdyz se hra blizi konci (kolik tahu dopredu vidi, urcuje obtiznost) A BUD by hrac svym nejlepsim zbyvajicim tahem vyhral, NEBO uz CPU samo nema co vzit (vsechny jeho tahy jsou nulove/zaporne) - tak zamicha desku a doufa, ze si polepsi.")]
    public bool useImmediately;

    [Tooltip("Vizualni efekt na portretu (v dialogu i v HUD) - zadny/pulzovani/duha/obojí.")]
    public PortraitEffect portraitEffect = PortraitEffect.None;
    [Tooltip("Zakladni odstin portretu - normalni barva bez pulzovani, nebo VYCHOZI barva pri pulzovani/rainbow.")]
    public Color portraitColor = Color.white;

    public enum PortraitEffect { None, Pulse, Rainbow }

    [Header("Dialog (bublina na zacatku/konci levelu)")]
    [Tooltip("Kazdy prvek pole = JEDNA dialogova bublina (postupne za sebou).")]
    public string[] introDialogue;
    [Tooltip("Rekne souper, kdyz VYHRAL HRAC 1 (tedy souper prohral). Soubory dialog_win_N.mp3.")]
    public string[] outroDialogueOnWin;
    [Tooltip("Rekne souper, kdyz hrac 1 PROHRAL (tedy souper vyhral). Soubory dialog_lose_N.mp3.")]
    public string[] outroDialogueOnLose;
    [Tooltip("Rekne souper pri remize. Soubory dialog_draw_N.mp3.")]
    public string[] outroDialogueOnDraw;

    [Tooltip("ID slozky v Resources/Speech/{LANG}/{speechId}/ - odtud se nactou klipy your/my/positive/negative/neutral/win/lose/draw/take. Pokud slozka pro danou NPC neexistuje, ozve se ticho (zadny pad hry).")]
    public string speechId = "";

    [Header("Vzhled levelu")]
    public Color backgroundColor = new Color(0.1f, 0.16f, 0.28f, 1f);
    public StarBehavior backgroundParticleBehavior = StarBehavior.Spin;


    public enum StarBehavior { None, Spin, Rainbow, SpinAndRainbow }

    [Tooltip("Sprite \"hvezdy\" (nebo jineho poletujiciho motivu) na pozadi behem hry.")]
    public Sprite backgroundParticleSprite;

    [Header("Rychlost hrani")]
    [Tooltip("Kdyz true, rychlost (cpuThinkTime) se odvozuje CISTE z difficulty levelu (viz NumberMatrixGame vychozi hodnoty) - pole nize se ignoruje.")]
    public bool speedFromDifficultyOnly = true;
    [Tooltip("Pouzije se JEN kdyz speedFromDifficultyOnly je vypnute - vlastni rychlost tohohle konkretniho protivnika, nezavisla na difficulty.")]
    public float customThinkTime = 1f;

    /// <summary>Prefix lokalizačních klíčů tohoto soupeře ("opponent.&lt;id&gt;.").
    /// Prázdné <see cref="localizationId"/> = prefix se odvodí z názvu assetu.</summary>
    public string LocalizationKeyPrefix =>
        "opponent." + ((string.IsNullOrEmpty(localizationId) ? name : localizationId).Trim().ToLowerInvariant()) + ".";

    /// <summary>Jméno soupeře z lokalizace (XLSX); kdyz klic chybi, pouzije se <see cref="opponentName"/> z assetu.</summary>
    public string GetLocalizedName()
    {
        var lm = Singleton<LocalizationManager>.Instance;
        // With no localization manager, the asset's own name is returned.
        if (lm == null) return opponentName;
        string key = LocalizationKeyPrefix + "name";
        string val = lm.Get(key);
        // A lookup that returns the key text itself counts as a missing entry, so opponentName is
        // used instead.
        return val != key ? val : opponentName;
    }

    /// <summary>Hlasky dialogu z lokalizace (XLSX): prefix + tag (intro/win/lose/draw) + "." + i (i = 0..N-1),
    /// kde pocet bublin odpovida poli v assetu (rawLines). Prazdne hlasky a hlasky, jejichz klic v XLSX
    /// chybi, se berou primo z rawLines. Bez lokalizace se vrati rawLines beze zmeny.</summary>
    public string[] GetLocalizedLines(string[] rawLines, string tag)
    {
        var loc = Singleton<LocalizationManager>.Instance;
        // Null input stays null. Without a manager, the same array instance is returned rather
        // than a copy.
        if (rawLines == null || loc == null) return rawLines;
        string prefix = LocalizationKeyPrefix + tag + ".";
        // A new array is built so the asset's own lines are never overwritten by translations.
        var result = new string[rawLines.Length];
        for (int i = 0; i < rawLines.Length; i++)
        {
            // Empty entries stay empty, yet the index still advances, so keys stay aligned to
            // array positions. With ["Hi", "", "Bye"] and tag "win", only win.0 and win.2 are
            // read.
            if (string.IsNullOrEmpty(rawLines[i])) { result[i] = rawLines[i]; continue; }
            string key = prefix + i;
            string val = loc.Get(key);
            result[i] = val != key ? val : rawLines[i];
        }
        return result;
    }

    /// <summary>Jméno + popisek ultimate schopnosti tohohle protivníka pro lokalizovaný tooltip.
    /// <see cref="ultimateId"/> vybere konkrétní ultku (napr. "frosty"); prázdný id = obecná ultimate.
    /// Když jméno v lokalizaci chybí, použije se <see cref="ultimateName"/>, případně "Ultimate".</summary>
    public (string name, string desc) UltimateTooltip
    {
        get
        {
            var loc = Singleton<LocalizationManager>.Instance;
            // Without a manager, the description is empty and the name falls back to ultimateName
            // or "Ultimate".
            if (loc == null) return (string.IsNullOrEmpty(ultimateName) ? "Ultimate" : ultimateName, "");
            // An empty ultimateId asks for the generic ultimate entry. Only the name falls back to
            // local values; the description is passed through as returned, even when empty.
            var t = loc.GetBonusTooltip(LevelData.UltimateBonusTypeIndex, ultimateId);
            return (string.IsNullOrEmpty(t.Item1) ? (string.IsNullOrEmpty(ultimateName) ? "Ultimate" : ultimateName) : t.Item1, t.Item2);
        }
    }

    /// <summary>Jestli hrac po porazce tohoto soupere opravdu dostane ultimate: jen kdyz je zapnute
    /// <see cref="grantsPlayerUltimateOnDefeat"/> a hrac ji v inventari jeste nema
    /// (bez PersistenceManageru se pocita, ze ji nema).</summary>
    public bool WillGrantUltimateToPlayer()
    {
        // With the flag off, the player is never granted the ultimate, whatever the inventory
        // holds.
        if (!grantsPlayerUltimateOnDefeat) return false;
        var pm = Singleton<PersistenceManager>.Instance;
        // A missing PersistenceManager counts as the player not owning it, so the grant goes
        // ahead. Otherwise, it is granted only while the inventory lacks the "ultimate" item.
        return pm == null || !pm.PlayerHasInventoryItem("ultimate");
    }

    [Header("Hracuv item (DIKY ZA NAPAD!)")]
    [Tooltip("Kdyz true, potom co ho HRAC 1 porazi (viz outroDialogueOnWin), se prehraje specialni animace 'ziskani hracovy ultimaty' - flaska odleti doprostred, zazari, a pak odleti k hraci. Nastav TRUE jen na finalniho protivnika dane skupiny (napr. Baby Angry), ktery hraci daruje jeho prvni ultimatu.")]
    public bool grantsPlayerUltimateOnDefeat = false;

    [Tooltip("Kolik POSLEDNICH vyhernich hlasek patri k darovani ultimaty - reknou se JEN tehdy, kdyz ji hrac opravdu dostava (tedy jeste zadnou nema). 0 = vsechny vyherni hlasky se rikaji vzdycky. Ma smysl jen se zapnutym 'Grants Player Ultimate On Defeat' vyse.")]
    public int winLinesOnlyWhenGrantingUltimate = 0;
}
