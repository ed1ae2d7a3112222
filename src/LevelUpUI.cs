/*
 * Builds a full-screen level-up overlay entirely in code on a shared canvas: a dimmed panel, a
 * title, three choice cards and a skip bar. ShowChoices is subscribed to AttackSlotManager's
 * choices-ready event. It fills each card from a LevelUpChoice, pushes a "levelUp" pause and
 * starts the sparkle, title and relic-aura coroutines. Update then turns held digit keys, gamepad
 * chords or mouse presses into a timed hold that commits a card or the skip. A commit applies the
 * choice or grants bonus XP, and Hide tears the effects down, then either hands over to
 * ExperienceSystem's next pending level-up or pops the pause. Timing uses unscaled time, so it
 * keeps running while the game is paused.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Only the first instance survives; later copies destroy their own GameObject in Awake. Every
/// per-card array is indexed 0-2 in left-to-right card order, which is also the index into
/// currentChoices.
/// </summary>
public class LevelUpUI : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to run Awake.
    /// </summary>
    public static LevelUpUI Instance { get; private set; }

    /// <summary>
    /// These are filled by BuildUI, not assigned in the Inspector. Activating or deactivating panel
    /// shows or hides the whole overlay.
    /// </summary>
    [Header("UI References")]
    private GameObject panel;
    private Text titleText;
    private Text statPointText;
    private GameObject skipButton;
    /// <summary>
    /// Soft radial disc from CreateCoreSprite, drawn as the art backing behind each card's icon.
    /// </summary>
    private Sprite coreSprite;
    /// <summary>
    /// Kept so ShowChoices and Hide can stop the running aura loop before another starts.
    /// </summary>
    private Coroutine relicAuraRoutine;

    /// <summary>
    /// Parallel arrays fixed at three slots. ShowChoices hides cards past choices.Count, and
    /// choices past the third are never displayed.
    /// </summary>
    private GameObject[] cardObjects = new GameObject[3];
    private Text[] cardTitles = new Text[3];
    private Text[] cardSubtitles = new Text[3];
    private Text[] cardDescriptions = new Text[3];
    private Text[] cardStats = new Text[3];
    private Text[] cardTypeLabels = new Text[3];
    private Text[] cardRarityLabels = new Text[3];
    private Image[] cardGlows = new Image[3];
    private Image[] cardFrames = new Image[3];
    private Image[] cardFrameBorders = new Image[3];
    private Image[] cardArtBacks = new Image[3];
    private Button[] cardButtons = new Button[3];
    private Image[] cardIcons = new Image[3];
    /// <summary>
    /// Each inner array holds the 10 pip images built by BuildCard; PopulateCard shows only the
    /// first maxLevel of them.
    /// </summary>
    private Image[][] cardLevelSegs = new Image[3][];
    /// <summary>
    /// True for a non-skip card at max rarity tier; RelicAuraLoop animates only these cards.
    /// </summary>
    private bool[] cardIsRelic = new bool[3];

    /// <summary>
    /// The list passed to ShowChoices. Its Count bounds which held card index Update accepts, and
    /// Hide sets it to null.
    /// </summary>
    private List<LevelUpChoice> currentChoices;
    /// <summary>
    /// Gates Update and the two commit handlers, and is the loop condition for SparkleSpawnLoop and
    /// RelicAuraLoop.
    /// </summary>
    private bool isShowing;
    /// <summary>
    /// Lets ShowChoices push the "levelUp" pause once across chained level-ups, and lets Hide pop
    /// it only once.
    /// </summary>
    private bool levelUpPauseActive;

    /// <summary>
    /// -1 means no card hold is in progress; otherwise it is the card (0-2) whose hold timer is
    /// running.
    /// </summary>
    private int holdingCardIndex = -1;
    /// <summary>
    /// Seconds a card must be held to commit. The skip also uses this value when driven by Shift or
    /// LB+RB; a mouse-only skip uses the 3-second skipHoldDuration.
    /// </summary>
    private float cardHoldDuration = 1.5f;
    private float skipHoldDuration = 3.0f;
    private bool holdingSkip;
    /// <summary>
    /// Unscaled time at which the current hold began. Card and skip holds share it because only one
    /// hold is tracked at a time.
    /// </summary>
    private float holdStartTime;
    private Image[] cardHoldFills = new Image[3];
    private Image skipHoldFill;
    /// <summary>
    /// White sprite built in BuildUI so the Filled hold images have something to draw as they fill.
    /// </summary>
    private Sprite holdSprite;

    /// <summary>
    /// Area over the panel where sparkles spawn; Hide destroys its children.
    /// </summary>
    private RectTransform sparkleContainer;
    private Coroutine sparkleRoutine;
    private Sprite sparkleSprite;

    /// <summary>
    /// Built-in font loaded in Awake and used for the subtitle, stat-point and skip texts; title
    /// and cards use UITheme fonts.
    /// </summary>
    private Font uiFont;

    /// <summary>
    /// Enforces the singleton, then builds the hierarchy and leaves it inactive, so nothing shows
    /// until ShowChoices runs.
    /// </summary>
    void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
            return;
        }

        // If the first built-in font name yields nothing, the Arial.ttf name is tried instead.
        uiFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        if (uiFont == null)
        {
            uiFont = Resources.GetBuiltinResource<Font>("Arial.ttf");
        }

        // BuildUI must finish before panel is touched, because it creates panel. Deactivating it
        // afterwards leaves the overlay hidden at start.
        BuildUI();
        panel.SetActive(false);
    }

    /// <summary>
    /// Subscribes ShowChoices to the choices event. If the manager doesn't exist yet, it retries
    /// once after two frames through LateSubscribe.
    /// </summary>
    void Start()
    {
        if (AttackSlotManager.Instance != null)
        {
            AttackSlotManager.Instance.OnLevelUpChoicesReady += ShowChoices;
        }
        else
        {
            StartCoroutine(LateSubscribe());
        }
    }

    IEnumerator LateSubscribe()
    {
        // Wait one extra frame so AttackSlotManager.Awake() always runs first
        yield return null;
        yield return null;
        // If the manager is still absent after the wait, no subscription is made, and the overlay
        // opens only through a direct ShowChoices call.
        if (AttackSlotManager.Instance != null)
            AttackSlotManager.Instance.OnLevelUpChoicesReady += ShowChoices;
    }

    /// <summary>
    /// Creates every UI object once; afterwards the code only retexts, recolours and toggles them.
    /// The sprites are built first because BuildCard assigns holdSprite and coreSprite. The sparkle
    /// container is created last and moved to the last sibling, so sparkles draw above the cards.
    /// </summary>
    void BuildUI()
    {
        // A 4x4 all-white texture; its content matters only as solid colour that Filled images
        // mask by fillAmount.
        Texture2D holdTex = new Texture2D(4, 4);
        Color[] holdPixels = new Color[16];
        for (int i = 0; i < 16; i++)
            holdPixels[i] = Color.white;
        holdTex.SetPixels(holdPixels);
        holdTex.Apply();
        holdSprite = Sprite.Create(holdTex, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));

        sparkleSprite = CreateSparkleSprite();

        coreSprite = CreateCoreSprite();

        // Canvas draws at sorting order 100 or above so it sits over other UI.
        Canvas canvas = UIHelper.FindUICanvas("LevelUpUI");
        // Mathf.Max only raises the order; a canvas already above 100 keeps its value.
        canvas.sortingOrder = Mathf.Max(canvas.sortingOrder, 100);

        // If the scene has no EventSystem, one is created with the Input System UI module, so
        // Button hover and press tints work. Selection itself is polled in Update through
        // GameInputManager.
        if (FindFirstObjectByType<UnityEngine.EventSystems.EventSystem>() == null)
        {
            var esGo = new GameObject("EventSystem");
            esGo.AddComponent<UnityEngine.EventSystems.EventSystem>();
            esGo.AddComponent<UnityEngine.InputSystem.UI.InputSystemUIInputModule>();
        }

        if (canvas.GetComponent<GraphicRaycaster>() == null)
            canvas.gameObject.AddComponent<GraphicRaycaster>();

        // The panel stretches over the whole canvas with zero offsets. Its 75% black Image dims
        // the game, and as a raycast target it catches pointer events over the area.
        panel = CreateUIObject("LevelUpPanel", canvas.transform);
        var panelRect = panel.GetComponent<RectTransform>();
        panelRect.anchorMin = Vector2.zero;
        panelRect.anchorMax = Vector2.one;
        panelRect.offsetMin = Vector2.zero;
        panelRect.offsetMax = Vector2.zero;
        var pBg = panel.AddComponent<Image>();
        pBg.color = new Color(0f, 0f, 0f, 0.75f);

        // Anchored to the middle 60% of the width and 72-88% of the height. ShowChoices replaces
        // the text with the level number, and its yellow matches the baseColor that TitleSparkle
        // restores.
        GameObject titleGo = CreateUIObject("Title", panel.transform);
        var titleRect = titleGo.GetComponent<RectTransform>();
        titleRect.anchorMin = new Vector2(0.2f, 0.72f);
        titleRect.anchorMax = new Vector2(0.8f, 0.88f);
        titleRect.offsetMin = Vector2.zero;
        titleRect.offsetMax = Vector2.zero;
        titleText = titleGo.AddComponent<Text>();
        titleText.text = "LEVEL UP!";
        titleText.font = UITheme.GetDisplayFont();
        titleText.fontSize = 62;
        titleText.alignment = TextAnchor.MiddleCenter;
        titleText.color = new Color(1f, 0.9f, 0.3f);
        titleText.fontStyle = FontStyle.Bold;

        GameObject subtitleGo = CreateUIObject("Subtitle", panel.transform);
        var subRect = subtitleGo.GetComponent<RectTransform>();
        subRect.anchorMin = new Vector2(0.3f, 0.66f);
        subRect.anchorMax = new Vector2(0.7f, 0.72f);
        subRect.offsetMin = Vector2.zero;
        subRect.offsetMax = Vector2.zero;
        var subText = subtitleGo.AddComponent<Text>();
        subText.text = "Hold to select (1 / 2 / 3)";
        subText.font = uiFont;
        subText.fontSize = 22;
        subText.alignment = TextAnchor.MiddleCenter;
        subText.color = new Color(0.8f, 0.8f, 0.8f);

        // ShowChoices overwrites this text with the pending stat-point count, or with an empty
        // string when none are pending.
        GameObject statGo = CreateUIObject("StatPoints", panel.transform);
        var statRect = statGo.GetComponent<RectTransform>();
        statRect.anchorMin = new Vector2(0.35f, 0.12f);
        statRect.anchorMax = new Vector2(0.65f, 0.18f);
        statRect.offsetMin = Vector2.zero;
        statRect.offsetMax = Vector2.zero;
        statPointText = statGo.AddComponent<Text>();
        statPointText.text = "+1 Stat Point";
        statPointText.font = uiFont;
        statPointText.fontSize = 20;
        statPointText.alignment = TextAnchor.MiddleCenter;
        statPointText.color = new Color(0.5f, 1f, 0.5f);

        // Three cards 0.22 wide with two 0.04 gaps span 0.74 of the width, so startX = (1 - 0.74)
        // / 2 = 0.13. The cards' left edges therefore fall at 0.13, 0.39 and 0.65 in anchor space.
        float cardWidth = 0.22f;
        float cardSpacing = 0.04f;
        float totalWidth = cardWidth * 3 + cardSpacing * 2;
        float startX = (1f - totalWidth) * 0.5f;

        for (int i = 0; i < 3; i++)
        {
            float xStart = startX + i * (cardWidth + cardSpacing);
            BuildCard(i, panel.transform, xStart, cardWidth);
        }

        // The skip control is a plain Image, not a Button. ShowChoices activates it only when
        // every slot is filled, and Update reads it by hold, not by click.
        skipButton = CreateUIObject("SkipButton", panel.transform);
        var skipRect = skipButton.GetComponent<RectTransform>();
        skipRect.anchorMin = new Vector2(0.38f, 0.06f);
        skipRect.anchorMax = new Vector2(0.62f, 0.12f);
        skipRect.offsetMin = Vector2.zero;
        skipRect.offsetMax = Vector2.zero;
        var skipBg = skipButton.AddComponent<Image>();
        skipBg.color = new Color(0.2f, 0.2f, 0.25f, 0.9f);

        GameObject skipLabel = CreateUIObject("SkipLabel", skipButton.transform);
        var skipLabelRect = skipLabel.GetComponent<RectTransform>();
        skipLabelRect.anchorMin = Vector2.zero;
        skipLabelRect.anchorMax = Vector2.one;
        skipLabelRect.offsetMin = Vector2.zero;
        skipLabelRect.offsetMax = Vector2.zero;
        var skipText = skipLabel.AddComponent<Text>();
        skipText.text = "HOLD SKIP (+XP)  [Shift+S]";
        skipText.font = uiFont;
        skipText.fontSize = 18;
        skipText.alignment = TextAnchor.MiddleCenter;
        skipText.color = new Color(0.7f, 0.7f, 0.7f);
        skipText.fontStyle = FontStyle.Bold;

        // Skip hold fill
        GameObject skipFillGo = CreateUIObject("SkipHoldFill", skipButton.transform);
        var skipFillRect = skipFillGo.GetComponent<RectTransform>();
        skipFillRect.anchorMin = Vector2.zero;
        skipFillRect.anchorMax = Vector2.one;
        skipFillRect.offsetMin = Vector2.zero;
        skipFillRect.offsetMax = Vector2.zero;
        // Horizontal fill over the whole button grows left to right with skip-hold progress and
        // does not block raycasts.
        skipHoldFill = skipFillGo.AddComponent<Image>();
        skipHoldFill.sprite = holdSprite;
        skipHoldFill.type = Image.Type.Filled;
        skipHoldFill.fillMethod = Image.FillMethod.Horizontal;
        skipHoldFill.fillAmount = 0;
        skipHoldFill.color = new Color(0.5f, 1f, 0.5f, 0.3f);
        skipHoldFill.raycastTarget = false;

        // Sparkle overlay — top layer over the panel
        GameObject sparkleContainerGo = CreateUIObject("SparkleContainer", panel.transform);
        // Anchors of 8-92% across and 18-92% up cover the title and cards but stop above the skip
        // bar.
        sparkleContainer = sparkleContainerGo.GetComponent<RectTransform>();
        sparkleContainer.anchorMin = new Vector2(0.08f, 0.18f);
        sparkleContainer.anchorMax = new Vector2(0.92f, 0.92f);
        sparkleContainer.offsetMin = Vector2.zero;
        sparkleContainer.offsetMax = Vector2.zero;
        sparkleContainer.SetAsLastSibling();
    }

    /// <summary>
    /// Builds card `index` in the anchor band xStart..xStart+width, from 20% to 70% of the panel
    /// height, and stores every part in the per-card arrays. Sibling order is draw order: glow,
    /// border, body, labels, art, icon, text, pips, and the hold fill on top.
    /// </summary>
    void BuildCard(int index, Transform parent, float xStart, float width)
    {
        GameObject cardGo = CreateUIObject($"Card_{index}", parent);
        var cardRect = cardGo.GetComponent<RectTransform>();
        cardRect.anchorMin = new Vector2(xStart, 0.20f);
        cardRect.anchorMax = new Vector2(xStart + width, 0.70f);
        cardRect.offsetMin = Vector2.zero;
        cardRect.offsetMax = Vector2.zero;

        cardObjects[index] = cardGo;

        Font displayFont = UITheme.GetDisplayFont();
        Font bodyFont = UITheme.GetFont();

        // Glow halo (behind card, rarity-colored)
        GameObject glowGo = CreateUIObject("Glow", cardGo.transform);
        var glowRect = glowGo.GetComponent<RectTransform>();
        // Pushing the glow 24 units past each card edge lets it spill around the card. It starts
        // fully transparent until PopulateCard gives it a tier colour.
        StretchBeyond(glowRect, 24f);
        cardGlows[index] = glowGo.AddComponent<Image>();
        cardGlows[index].sprite = UITheme.GetSoftShadow(28);
        cardGlows[index].type = Image.Type.Sliced;
        cardGlows[index].raycastTarget = false;
        cardGlows[index].color = new Color(1f, 1f, 1f, 0f);

        // Rarity frame (thin border ring)
        GameObject frameGo = CreateUIObject("FrameBorder", cardGo.transform);
        var frameRect = frameGo.GetComponent<RectTransform>();
        Stretch(frameRect);
        // The border is the card's only raycast target and the Button's target graphic, so the
        // hover and press tints land on it.
        cardFrameBorders[index] = frameGo.AddComponent<Image>();
        cardFrameBorders[index].sprite = UITheme.GetRoundedRect(20);
        cardFrameBorders[index].type = Image.Type.Sliced;
        cardFrameBorders[index].color = Color.white;
        cardFrameBorders[index].raycastTarget = true;

        // Inset dark body
        GameObject bodyGo = CreateUIObject("Body", cardGo.transform);
        var bodyRect = bodyGo.GetComponent<RectTransform>();
        bodyRect.anchorMin = Vector2.zero;
        bodyRect.anchorMax = Vector2.one;
        // Insetting the body 3 units on every side leaves a 3-unit ring of the border visible as
        // the rarity frame.
        bodyRect.offsetMin = new Vector2(3f, 3f);
        bodyRect.offsetMax = new Vector2(-3f, -3f);
        cardFrames[index] = bodyGo.AddComponent<Image>();
        cardFrames[index].sprite = UITheme.GetRoundedRect(18);
        cardFrames[index].type = Image.Type.Sliced;
        cardFrames[index].color = UITheme.BgCard;
        cardFrames[index].raycastTarget = false;

        // Top strip — card TYPE (NEW ATTACK / UPGRADE / PERK)
        cardTypeLabels[index] = MakeLabel(cardGo.transform, "Type",
            displayFont, 18, FontStyle.Bold, new Vector2(0.06f, 0.905f), new Vector2(0.94f, 0.985f));

        // Art backing disc — subtle radial blob behind the icon
        GameObject artBackGo = CreateUIObject("ArtBack", cardGo.transform);
        var artBackRect = artBackGo.GetComponent<RectTransform>();
        artBackRect.anchorMin = new Vector2(0.30f, 0.62f);
        artBackRect.anchorMax = new Vector2(0.70f, 0.89f);
        artBackRect.offsetMin = Vector2.zero;
        artBackRect.offsetMax = Vector2.zero;
        // PopulateCard tints this backing per choice; preserveAspect keeps the disc round inside a
        // non-square rect.
        cardArtBacks[index] = artBackGo.AddComponent<Image>();
        cardArtBacks[index].sprite = coreSprite;
        cardArtBacks[index].preserveAspect = true;
        cardArtBacks[index].raycastTarget = false;
        cardArtBacks[index].color = Color.white;

        // Center icon — largest visual for perks
        GameObject iconGo = CreateUIObject("CardIcon", cardGo.transform);
        var iconRect = iconGo.GetComponent<RectTransform>();
        iconRect.anchorMin = new Vector2(0.36f, 0.648f);
        iconRect.anchorMax = new Vector2(0.64f, 0.862f);
        iconRect.offsetMin = Vector2.zero;
        iconRect.offsetMax = Vector2.zero;
        cardIcons[index] = iconGo.AddComponent<Image>();
        cardIcons[index].preserveAspect = true;
        cardIcons[index].raycastTarget = false;
        // Alpha 0 hides the icon until PopulateCard assigns a perk icon.
        cardIcons[index].color = new Color(1f, 1f, 1f, 0f);

        // Below icon: title
        cardTitles[index] = MakeLabel(cardGo.transform, "CardTitle",
            displayFont, 36, FontStyle.Bold, new Vector2(0.05f, 0.515f), new Vector2(0.95f, 0.61f));
        // Best fit shrinks long names from 36 down to 18. PopulateCard also moves this rect's
        // bottom anchor depending on whether a subtitle is shown.
        cardTitles[index].color = UITheme.TextPrimary;
        cardTitles[index].resizeTextForBestFit = true;
        cardTitles[index].resizeTextMinSize = 18;
        cardTitles[index].resizeTextMaxSize = 36;

        // Below the title: descriptive subtitle (attack TYPE in caps)
        cardSubtitles[index] = MakeLabel(cardGo.transform, "CardSubtitle",
            bodyFont, 16, FontStyle.Normal, new Vector2(0.06f, 0.466f), new Vector2(0.94f, 0.512f));
        cardSubtitles[index].color = UITheme.TextSecondary;

        // Thin divider above description
        GameObject dividerGo = CreateUIObject("Divider", cardGo.transform);
        var dividerRect = dividerGo.GetComponent<RectTransform>();
        dividerRect.anchorMin = new Vector2(0.14f, 0.454f);
        dividerRect.anchorMax = new Vector2(0.86f, 0.46f);
        dividerRect.offsetMin = Vector2.zero;
        dividerRect.offsetMax = Vector2.zero;
        var dividerImg = dividerGo.AddComponent<Image>();
        dividerImg.color = new Color(1f, 1f, 1f, 0.12f);
        dividerImg.raycastTarget = false;

        // Description
        cardDescriptions[index] = MakeLabel(cardGo.transform, "CardDesc",
            bodyFont, 24, FontStyle.Normal, new Vector2(0.08f, 0.25f), new Vector2(0.92f, 0.448f));
        cardDescriptions[index].color = UITheme.TextSecondary;
        // Wrapping with vertical truncation keeps long descriptions inside their band, and best
        // fit sizes the text between 13 and 26, overriding the 24 passed in.
        cardDescriptions[index].horizontalOverflow = HorizontalWrapMode.Wrap;
        cardDescriptions[index].verticalOverflow = VerticalWrapMode.Truncate;
        cardDescriptions[index].resizeTextForBestFit = true;
        cardDescriptions[index].resizeTextMinSize = 13;
        cardDescriptions[index].resizeTextMaxSize = 26;

        // Stats preview — the actionable numbers; sits just above the level pips
        cardStats[index] = MakeLabel(cardGo.transform, "CardStats",
            bodyFont, 24, FontStyle.Bold, new Vector2(0.08f, 0.165f), new Vector2(0.92f, 0.245f));
        cardStats[index].resizeTextForBestFit = true;
        cardStats[index].resizeTextMinSize = 14;
        cardStats[index].resizeTextMaxSize = 26;

        // Rarity text ("Lv 2 / 5   ·   RARE")
        cardRarityLabels[index] = MakeLabel(cardGo.transform, "RarityLabel",
            displayFont, 16, FontStyle.Bold, new Vector2(0.06f, 0.105f), new Vector2(0.94f, 0.158f));

        // Level pips anchored at bottom
        cardLevelSegs[index] = new Image[10];
        // Ten pips share a band 0.84 wide with nine 0.012 gaps. So segWidth = (0.84 - 0.108) / 10
        // = 0.0732, pip s starts at 0.08 + s × 0.0852, and pip 9 ends exactly at 0.92.
        float segLeft = 0.08f;
        float segRight = 0.92f;
        float segGap = 0.012f;
        float segWidth = (segRight - segLeft - segGap * 9) / 10f;
        for (int s = 0; s < 10; s++)
        {
            float x0 = segLeft + s * (segWidth + segGap);
            GameObject seg = CreateUIObject($"Seg{s}", cardGo.transform);
            var segRect = seg.GetComponent<RectTransform>();
            segRect.anchorMin = new Vector2(x0, 0.055f);
            segRect.anchorMax = new Vector2(x0 + segWidth, 0.095f);
            segRect.offsetMin = Vector2.zero;
            segRect.offsetMax = Vector2.zero;
            var img = seg.AddComponent<Image>();
            img.sprite = UITheme.GetRoundedRect(4);
            img.type = Image.Type.Sliced;
            img.raycastTarget = false;
            img.color = new Color(1f, 1f, 1f, 0.10f);
            cardLevelSegs[index][s] = img;
        }

        // A highlight colour above 1 brightens the border tint on hover. No onClick listener is
        // added, because committing goes through the hold logic in Update.
        Button btn = cardGo.AddComponent<Button>();
        btn.targetGraphic = cardFrameBorders[index];
        var colors = btn.colors;
        colors.normalColor = Color.white;
        colors.highlightedColor = new Color(1.25f, 1.25f, 1.25f, 1f);
        colors.pressedColor = new Color(0.85f, 0.85f, 0.85f, 1f);
        colors.fadeDuration = 0.12f;
        btn.colors = colors;

        cardButtons[index] = btn;

        // Added last, so the radial hold fill sweeps over the whole card, contents included, as
        // the hold progresses.
        GameObject holdFillGo = CreateUIObject("HoldFill", cardGo.transform);
        var holdFillRect = holdFillGo.GetComponent<RectTransform>();
        Stretch(holdFillRect);
        cardHoldFills[index] = holdFillGo.AddComponent<Image>();
        cardHoldFills[index].sprite = holdSprite;
        cardHoldFills[index].type = Image.Type.Filled;
        cardHoldFills[index].fillMethod = Image.FillMethod.Radial360;
        cardHoldFills[index].fillAmount = 0;
        cardHoldFills[index].color = new Color(1f, 1f, 1f, 0.22f);
        cardHoldFills[index].raycastTarget = false;
    }

    // ---------- Layout helpers ----------
    Text MakeLabel(Transform parent, string name, Font font, int size, FontStyle style,
                   Vector2 anchorMin, Vector2 anchorMax)
    {
        // Creates a child stretched to the given anchor box with zero offsets and a centred,
        // white, non-raycast Text that overflows freely. Callers then override colour, wrapping
        // and best fit as needed.
        GameObject go = CreateUIObject(name, parent);
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = anchorMin;
        rt.anchorMax = anchorMax;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        var t = go.AddComponent<Text>();
        t.font = font;
        t.fontSize = size;
        t.fontStyle = style;
        t.alignment = TextAnchor.MiddleCenter;
        t.color = Color.white;
        t.raycastTarget = false;
        t.horizontalOverflow = HorizontalWrapMode.Overflow;
        t.verticalOverflow = VerticalWrapMode.Overflow;
        return t;
    }

    /// <summary>
    /// Fills the parent exactly.
    /// </summary>
    void Stretch(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
    }

    // Stretch so the rect extends beyond its parent by `pad` units on all sides.
    void StretchBeyond(RectTransform rt, float pad)
    {
        // For example, with pad 24 a 200×300 parent yields a 248×348 rect.
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(-pad, -pad);
        rt.offsetMax = new Vector2(pad, pad);
    }

    /// <summary>
    /// Polls input every frame while the overlay is showing. Card priority runs digit keys 1-3
    /// first, then an LB-plus-face-button chord that overrides them, then the mouse only if nothing
    /// else picked a card. Only one hold is tracked, and changing the held target restarts its
    /// timer.
    /// </summary>
    void Update()
    {
        if (!isShowing) return;

        int heldCard = -1;
        bool skipHeld = false;

        var inputManager = GameInputManager.Instance;
        if (inputManager != null)
        {
            // Keyboard digit keys (1/2/3) select choice cards
            if (inputManager.IsDigitKeyHeld(1))
                heldCard = 0;
            else if (inputManager.IsDigitKeyHeld(2))
                heldCard = 1;
            else if (inputManager.IsDigitKeyHeld(3))
                heldCard = 2;

            // With LB held, X, A and B map to cards 0, 1 and 2, overriding any digit key held in
            // the same frame.
            if (inputManager.GamepadLBHeld)
            {
                if (inputManager.GamepadXHeld) heldCard = 0;
                else if (inputManager.GamepadAHeld) heldCard = 1;
                else if (inputManager.GamepadBHeld) heldCard = 2;
            }

            // A mouse press counts only when no key picked a card; GetCardUnderMouse then
            // hit-tests the active cards.
            if (inputManager.MouseHeld && heldCard == -1)
            {
                int mouseCard = GetCardUnderMouse();
                if (mouseCard >= 0) heldCard = mouseCard;
            }
        }

        bool shiftHeld = inputManager != null && inputManager.ShiftHeld;
        // Skip inputs count only while the skip bar is active, meaning every slot is filled. They
        // are Shift+S, LB+RB, or a mouse press over the bar.
        if (skipButton != null && skipButton.activeSelf && inputManager != null)
        {
            if (shiftHeld && inputManager.SKeyHeld) skipHeld = true;
            if (inputManager.GamepadLBHeld && inputManager.GamepadRBHeld) skipHeld = true;
            if (inputManager.MouseHeld && IsMouseOverSkip()) skipHeld = true;
        }

        // A card hold takes precedence over a skip hold in the same frame. The index must also be
        // below the choice count, so a key for a hidden card is ignored.
        if (heldCard >= 0 && heldCard < (currentChoices != null ? currentChoices.Count : 0))
        {
            if (holdingCardIndex != heldCard)
            {
                ResetHoldState();
                holdingCardIndex = heldCard;
                holdStartTime = Time.unscaledTime;
            }

            // For example, 0.75 s into a 1.5 s hold the fill reads 0.5, and at 1.5 s the card
            // commits. The fills are reset first, and the return stops this frame because Hide has
            // already run.
            float elapsed = Time.unscaledTime - holdStartTime;
            float progress = elapsed / cardHoldDuration;
            if (cardHoldFills[holdingCardIndex] != null)
                cardHoldFills[holdingCardIndex].fillAmount = Mathf.Clamp01(progress);

            if (progress >= 1f)
            {
                ResetHoldState();
                OnCardClicked(heldCard);
                return;
            }
        }
        else
        {
            if (skipHeld)
            {
                if (!holdingSkip)
                {
                    ResetHoldState();
                    holdingSkip = true;
                    holdStartTime = Time.unscaledTime;
                }
                float elapsed = Time.unscaledTime - holdStartTime;
                // Any skip made while Shift or LB+RB is held takes 1.5 s. A mouse-only skip takes
                // 3 s, so after 1.5 s of mouse holding its bar reads 0.5.
                float duration = shiftHeld || (inputManager != null && inputManager.GamepadLBHeld && inputManager.GamepadRBHeld)
                    ? cardHoldDuration : skipHoldDuration;
                float progress = elapsed / duration;
                if (skipHoldFill != null)
                    skipHoldFill.fillAmount = Mathf.Clamp01(progress);

                if (progress >= 1f)
                {
                    ResetHoldState();
                    OnSkipClicked();
                    return;
                }
            }
            else if (holdingCardIndex >= 0 || holdingSkip)
            {
                ResetHoldState();
            }
        }
    }

    /// <summary>
    /// Clears the card index, the skip flag and every fill bar. It runs on each change of hold
    /// target, on each commit and in ShowChoices.
    /// </summary>
    void ResetHoldState()
    {
        holdingCardIndex = -1;
        holdingSkip = false;
        holdStartTime = 0;
        for (int i = 0; i < 3; i++)
        {
            if (cardHoldFills[i] != null)
                cardHoldFills[i].fillAmount = 0;
        }
        if (skipHoldFill != null)
            skipHoldFill.fillAmount = 0;
    }

    /// <summary>
    /// Returns the first active card whose rect contains the mouse, or -1. Without an input manager
    /// the mouse position falls back to (0, 0).
    /// </summary>
    int GetCardUnderMouse()
    {
        Vector2 mousePos = GameInputManager.Instance != null ? GameInputManager.Instance.MousePosition : Vector2.zero;
        for (int i = 0; i < 3; i++)
        {
            if (cardObjects[i] != null && cardObjects[i].activeSelf)
            {
                var rt = cardObjects[i].GetComponent<RectTransform>();
                if (rt != null && RectTransformUtility.RectangleContainsScreenPoint(rt, mousePos))
                    return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Reports false when the skip bar is missing or inactive, so a hidden skip can't be held by
    /// mouse.
    /// </summary>
    bool IsMouseOverSkip()
    {
        if (skipButton == null || !skipButton.activeSelf) return false;
        var rt = skipButton.GetComponent<RectTransform>();
        Vector2 mousePos = GameInputManager.Instance != null ? GameInputManager.Instance.MousePosition : Vector2.zero;
        return rt != null && RectTransformUtility.RectangleContainsScreenPoint(rt, mousePos);
    }

    /// <summary>
    /// Handler for AttackSlotManager's event; a null or empty list is ignored. It resets all hold
    /// state before showing, so a hold left over from an earlier showing can't carry in.
    /// </summary>
    public void ShowChoices(List<LevelUpChoice> choices)
    {
        if (choices == null || choices.Count == 0) return;

        currentChoices = choices;
        isShowing = true;
        ResetHoldState();

        // Clears movement that was held when the level-up arrived.
        if (PlayerController3D.Instance != null)
            PlayerController3D.Instance.ClearInput();

        // When Hide hands over to the next pending level-up, the flag is still true, so a
        // following show doesn't push a second "levelUp" entry.
        if (!levelUpPauseActive && PauseManager.Instance != null)
        {
            PauseManager.Instance.PushPause("levelUp");
            levelUpPauseActive = true;
        }

        // The level falls back to 1 without an ExperienceSystem.
        int level = ExperienceSystem.Instance != null ? ExperienceSystem.Instance.CurrentLevel : 1;
        titleText.text = $"LEVEL {level}!";

        if (AttackSlotManager.Instance != null)
        {
            int pending = AttackSlotManager.Instance.GetPendingStatPoints();
            // A pending count of 1 gives "+1 Stat Point", 3 gives "+3 Stat Points", and 0 gives an
            // empty string. Without an AttackSlotManager the previous text is left in place.
            statPointText.text = pending > 0 ? $"+{pending} Stat Point{(pending > 1 ? "s" : "")}" : "";
        }

        // Slots past the end of the list are deactivated, which also removes them from the mouse
        // hit tests and the held-index range.
        for (int i = 0; i < 3; i++)
        {
            if (i < choices.Count)
            {
                cardObjects[i].SetActive(true);
                PopulateCard(i, choices[i]);
            }
            else
            {
                cardObjects[i].SetActive(false);
            }
        }

        // The skip appears only when every active attack slot holds an attack and the perk count
        // has reached the perk slot count. Without an AttackSlotManager the flag stays true and
        // the skip shows; without a PerkManager only the attack slots decide.
        bool allSlotsFilled = true;
        if (AttackSlotManager.Instance != null)
        {
            int activeSlots = AttackSlotManager.Instance.GetActiveAttackSlots();
            for (int s = 0; s < activeSlots; s++)
            {
                if (AttackSlotManager.Instance.GetAttackInSlot(s) == null)
                {
                    allSlotsFilled = false;
                    break;
                }
            }
            if (allSlotsFilled && PerkManager.Instance != null)
            {
                int activePerks = PerkManager.Instance.GetActivePerkCount();
                int maxPerkSlots = AttackSlotManager.Instance.GetActivePerkSlots();
                allSlotsFilled = activePerks >= maxPerkSlots;
            }
        }
        if (skipButton != null)
            skipButton.SetActive(allSlotsFilled);

        panel.SetActive(true);
        SFXManager.Instance?.Play(SFXType.LevelUp, 0.6f);
        // The sparkle and aura loops are restarted through their handles. TitleSparkle is
        // untracked and ends on its own after 0.4 s.
        if (sparkleRoutine != null) StopCoroutine(sparkleRoutine);
        sparkleRoutine = StartCoroutine(SparkleSpawnLoop());
        StartCoroutine(TitleSparkle());
        if (relicAuraRoutine != null) StopCoroutine(relicAuraRoutine);
        relicAuraRoutine = StartCoroutine(RelicAuraLoop());

        // Frees and shows the cursor so the mouse can hover and hold the cards.
        UnityEngine.Cursor.visible = true;
        UnityEngine.Cursor.lockState = CursorLockMode.None;
    }

   /// <summary>
   /// Maps a choice onto one card. choice.color tints the stats, type label, body and art backing.
   /// The CardRarity tier, derived from the new level against the max, drives the border, glow,
   /// rarity text and pips. Skip choices use fixed greys and hide all level information.
   /// </summary>
   void PopulateCard(int index, LevelUpChoice choice)
{
    bool isSkip = choice.choiceType == LevelUpChoiceType.Skip;
    Color rarityColor = choice.color;

    GetCardLevels(choice, out int prevLevel, out int newLevel, out int maxLevel);
    CardRarity.Tier tier = CardRarity.Get(newLevel, maxLevel);

    Color accentColor = isSkip ? new Color(0.42f, 0.44f, 0.52f) : tier.color;
    Color glowColor = isSkip ? new Color(0.42f, 0.44f, 0.52f) : tier.glow;

    // Card name — strip any leaked level suffix (e.g. "IceArc → Lv 2")
    string cardTitle = CleanTitle(choice.displayName);
    cardTitles[index].text = cardTitle;
    cardDescriptions[index].text = choice.description;

    // Stats preview — strip level prefix like "Lv2/10 | NEW | Dmg 25"
    string statsText = choice.statsPreview ?? "";
    // For "Lv2/10 | NEW | Dmg 25", "| " sits at index 7, so the text becomes "NEW | Dmg 25"; only
    // the first segment is removed. For "Lv10/10 | …" the pipe sits at index 8, past the limit, so
    // the text is kept whole.
    if (statsText.StartsWith("Lv"))
    {
        int pipe = statsText.IndexOf("| ");
        if (pipe > 0 && pipe <= 7) statsText = statsText.Substring(pipe + 2).Trim();
    }
    cardStats[index].text = statsText;
    // Stats take the card's rarity hue so positive buffs read bright (Hades-style)
    cardStats[index].color = new Color(
        rarityColor.r * 0.45f + 0.55f,
        rarityColor.g * 0.45f + 0.55f,
        rarityColor.b * 0.45f + 0.55f);

    // Top-strip TYPE label
    string typeStr;
    // The checks run in order: skip, then perk (new or stacked), then weapon swap, then attack
    // (new or upgrade).
    if (isSkip) typeStr = "— NO ROLL —";
    else if (choice.isPerk) typeStr = choice.choiceType == LevelUpChoiceType.NewSkill ? "◆ NEW PERK" : "▲ STACK PERK";
    else if (choice.isWeaponSwap) typeStr = "⚔ SWAP WEAPON";
    else typeStr = choice.choiceType == LevelUpChoiceType.NewSkill ? "★ NEW ATTACK" : "▲ UPGRADE";
    cardTypeLabels[index].text = typeStr;
    cardTypeLabels[index].color = isSkip ? new Color(0.55f, 0.55f, 0.62f) : rarityColor;

    // Subtitle under the title: attack type in descriptive caps
    string subtitleText;
    if (isSkip) subtitleText = "";
    else if (choice.isPerk) subtitleText = "MANA STONE";
    else if (choice.isWeaponSwap) subtitleText = "PHYSICAL WEAPON";
    else subtitleText = SpaceCaps(choice.attackType.ToString()); // "FireProjectile" → "FIRE PROJECTILE"
    // Never echo the title (e.g. swap weapons reuse the attack's display name)
    if (!string.IsNullOrEmpty(subtitleText) && subtitleText.Equals(cardTitle, StringComparison.OrdinalIgnoreCase))
        subtitleText = "";
    cardSubtitles[index].text = subtitleText;

    // Vertically center the title when no subtitle band is present
    var tRect = cardTitles[index].rectTransform;
    // With no subtitle, the title's bottom anchor drops from 0.515 to 0.466, taking over the empty
    // subtitle band. It is set on every populate because cards are reused.
    tRect.anchorMin = new Vector2(0.05f, string.IsNullOrEmpty(subtitleText) ? 0.466f : 0.515f);
    tRect.anchorMax = new Vector2(0.95f, 0.61f);

    // Borders, glow, art backing
    cardFrameBorders[index].color = accentColor;
    // The body gets 12% of the rarity colour over a near-black, slightly blue base, so red gives
    // (0.175, 0.055, 0.085).
    cardFrames[index].color = new Color(rarityColor.r * 0.12f + 0.055f, rarityColor.g * 0.12f + 0.055f, rarityColor.b * 0.12f + 0.085f, 0.98f);

    // Glow alpha is 0.08 for skip, 0.55 at max tier and 0.30 otherwise.
    cardGlows[index].color = new Color(glowColor.r, glowColor.g, glowColor.b,
        isSkip ? 0.08f : (tier.isMax ? 0.55f : 0.30f));

    cardIsRelic[index] = !isSkip && tier.isMax;

    cardArtBacks[index].color = isSkip
        ? new Color(0.32f, 0.34f, 0.4f, 0.55f)
        : Color.Lerp(rarityColor, Color.white, 0.22f);

    // Only perks with an icon show one. In every other case alpha 0 hides the image and the old
    // sprite stays assigned.
    if (choice.isPerk && !isSkip)
    {
        Sprite icon = PerkManager.GetPerkIcon(choice.perkType);
        if (icon != null)
        {
            cardIcons[index].sprite = icon;
            cardIcons[index].color = Color.white;
        }
        else
        {
            cardIcons[index].color = new Color(1f, 1f, 1f, 0f);
        }
    }
    else
    {
        cardIcons[index].color = new Color(1f, 1f, 1f, 0f);
    }

    // Skip cards clear the rarity text and hide every pip. The pips return on a later non-skip
    // populate because the loop below sets each pip's active state again.
    if (isSkip)
    {
        cardRarityLabels[index].text = "";
        for (int i = 0; i < cardLevelSegs[index].Length; i++)
            cardLevelSegs[index][i].gameObject.SetActive(false);
        return;
    }

    // Level line: "Lv 2 / 5   ·   RARE"  or  "Lv 3 → 4   ·   EPIC"
    cardRarityLabels[index].text = choice.choiceType == LevelUpChoiceType.LevelUpExisting
        ? $"Lv {prevLevel} → {newLevel}   ·   {tier.name}"
        : $"Lv {newLevel} / {maxLevel}   ·   {tier.name}";
    // The level line shows "Lv prev → new" for upgrades of an existing attack and "Lv new / max"
    // for everything else.
    cardRarityLabels[index].color = glowColor;

    // With maxLevel 5 and newLevel 3 below max tier, pips 0-1 use the accent colour at 0.85 alpha,
    // pip 2 (the newest) uses the glow colour at full alpha, pips 3-4 are dim white and pips 5-9
    // are hidden. At max tier every filled pip uses the glow colour.
    for (int i = 0; i < cardLevelSegs[index].Length; i++)
    {
        var seg = cardLevelSegs[index][i];
        bool active = i < maxLevel;
        seg.gameObject.SetActive(active);
        if (!active) continue;

        if (i < newLevel)
        {
            bool isNewest = i == newLevel - 1;
            Color c = (tier.isMax || isNewest) ? glowColor : accentColor;
            seg.color = new Color(c.r, c.g, c.b, (tier.isMax || isNewest) ? 1f : 0.85f);
        }
        else
        {
            seg.color = new Color(1f, 1f, 1f, 0.10f);
        }
    }
}

    /// <summary>
    /// For perks, max is config.maxPerkStacks or 10, prev is the current stack count, and new is
    /// prev + 1 clamped to 1..max, so 4 stacks of 10 gives 4 → 5. Upgrades of an existing attack
    /// read the slot's level (1 if the slot is empty) and clamp prev + 1 to MAX_LEVEL. Other attack
    /// choices report 0 → 1.
    /// </summary>
    void GetCardLevels(LevelUpChoice choice, out int prevLevel, out int newLevel, out int maxLevel)
    {
        var config = GameBalanceConfig.Instance;

        if (choice.isPerk)
        {
            maxLevel = config != null ? config.maxPerkStacks : 10;
            int prevStacks = PerkManager.Instance != null ? PerkManager.Instance.GetStacks(choice.perkType) : 0;
            prevLevel = prevStacks;
            newLevel = Mathf.Clamp(prevStacks + 1, 1, maxLevel);
        }
        else
        {
            maxLevel = BaseAttack.MAX_LEVEL;
            if (choice.choiceType == LevelUpChoiceType.LevelUpExisting && choice.slotIndex >= 0 && AttackSlotManager.Instance != null)
            {
                BaseAttack existing = AttackSlotManager.Instance.GetAttackInSlot(choice.slotIndex);
                int prev = existing != null ? existing.level : 1;
                prevLevel = prev;
                newLevel = Mathf.Clamp(prev + 1, 1, maxLevel);
            }
            else
            {
                prevLevel = 0;
                newLevel = 1;
            }
        }
    }

    // Card titles occasionally arrive with a pre-baked level suffix from legacy
    // sources (e.g. "IceArc → Lv 2"). Strip any leading emoji junk and cut off at
    // the first level-arrow we can find so the card always shows clean words.
    static string CleanTitle(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return raw;
        string cleaned = raw.Trim();
        // Strip any leading non-letter / non-digit chars (emoji, stray symbols)
        int start = 0;
        // For example "✦ IceArc → Lv 2" loses the leading "✦ ", is cut at the arrow and trimmed to
        // "IceArc". A null or empty input is returned unchanged.
        while (start < cleaned.Length && !char.IsLetterOrDigit(cleaned[start]))
            start++;
        if (start > 0) cleaned = cleaned.Substring(start);
        // Cut off any embedded level suffix
        int arrow = cleaned.IndexOf('→');
        // The arrow check needs only > 0, because '→' is not a letter or digit and so can never be
        // left at index 0 after stripping.
        if (arrow > 0) cleaned = cleaned.Substring(0, arrow);
        return cleaned.Trim();
    }

    // "FireProjectile" → "FIRE PROJECTILE" for the card's contextual subtitle.
    static string SpaceCaps(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        var sb = new System.Text.StringBuilder(s.Length + 4);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // A space goes before each uppercase letter except the first, and every character is
            // upper-cased, so "IceArc" becomes "ICE ARC".
            if (i > 0 && char.IsUpper(c)) sb.Append(' ');
            sb.Append(char.ToUpper(c));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Builds a 64×64 white texture whose alpha is 1 near the centre and falls to 0 at the
    /// inscribed circle's edge, eased by SmoothStep. The corners outside that circle are fully
    /// transparent.
    /// </summary>
    Sprite CreateCoreSprite()
    {
        int size = 64;
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;
        Color[] pixels = new Color[size * size];
        // With center = 31.5, dx and dy run from -1 to 1 across the texture, so dist reaches 1 at
        // the middle of each edge.
        float center = (size - 1) * 0.5f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = (x - center) / center;
                float dy = (y - center) / center;
                float dist = Mathf.Sqrt(dx * dx + dy * dy);
                float alpha = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(1f - dist));
                pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
            }
        }
        tex.SetPixels(pixels);
        tex.Apply();
        return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
    }

    /// <summary>
    /// Guards against a stale or out-of-range index, applies the choice through AttackSlotManager,
    /// adds favor XP and plays the confirm sound. Because Hide then clears currentChoices, a second
    /// commit in the same showing is ignored.
    /// </summary>
    void OnCardClicked(int index)
    {
        if (!isShowing || currentChoices == null) return;
        if (index < 0 || index >= currentChoices.Count) return;

        LevelUpChoice choice = currentChoices[index];

        if (AttackSlotManager.Instance != null)
            AttackSlotManager.Instance.ApplyChoice(choice);
        if (PlayerStats.Instance != null)
            PlayerStats.Instance.AddFavorXPFromCardSelection();

        SFXManager.Instance?.Play(SFXType.UIConfirm, 0.6f);
        Hide();
    }

    void OnSkipClicked()
    {
        if (!isShowing) return;

        if (ExperienceSystem.Instance != null)
        {
            var config = GameBalanceConfig.Instance;
            // The bonus is round(XP needed for the next level × skipXPPercent), with 10% when no
            // config exists, so 250 needed gives 25.
            int bonusXP = Mathf.RoundToInt(ExperienceSystem.Instance.XPRequiredForNextLevel * (config != null ? config.skipXPPercent : 0.10f));
            ExperienceSystem.Instance.AddXPDirect(bonusXP);
        }

        if (PlayerStats.Instance != null)
            PlayerStats.Instance.AddFavorXPFromCardSelection();

        SFXManager.Instance?.Play(SFXType.UIClick, 0.5f);
        Hide();
    }

    /// <summary>
    /// Public and idempotent for the effects: it stops both loops, destroys live sparkles, hides
    /// the panel and clears input. It then either chains to the next pending level-up or pops the
    /// pause.
    /// </summary>
    public void Hide()
    {
        isShowing = false;
        currentChoices = null;

        if (sparkleRoutine != null)
        {
            StopCoroutine(sparkleRoutine);
            sparkleRoutine = null;
        }
        if (relicAuraRoutine != null)
        {
            StopCoroutine(relicAuraRoutine);
            relicAuraRoutine = null;
        }

        // Clean up any remaining sparkles
        if (sparkleContainer != null)
        {
            // The loop walks backwards over the children. The AnimateSparkle coroutines still
            // running see their objects destroyed and exit through their null checks.
            for (int i = sparkleContainer.childCount - 1; i >= 0; i--)
                Destroy(sparkleContainer.GetChild(i).gameObject);
        }

        panel.SetActive(false);

        // Clear all movement input so the player doesn't keep drifting after closing
        if (PlayerController3D.Instance != null)
            PlayerController3D.Instance.ClearInput();

        // If more level-ups are pending, keep pause alive and process the next one
        if (ExperienceSystem.Instance != null && ExperienceSystem.Instance.PendingLevelUps > 0)
        {
            // The pause flag stays true here, so the pause is kept and not pushed again.
            ExperienceSystem.Instance.ProcessNextPendingLevelUp();
        }
        else if (levelUpPauseActive && PauseManager.Instance != null)
        {
            PauseManager.Instance.PopPause("levelUp");
            levelUpPauseActive = false;
        }
    }

    /// <summary>
    /// Each frame while showing, this cycles the border, glow and pip hues of relic cards. The
    /// border hue completes a cycle every 6.25 s (0.16 per second), and the glow hue is offset by
    /// 0.45 with alpha pulsing between 0.20 and 0.64 about every 2.6 s. It exits on the first frame
    /// that finds no relic card.
    /// </summary>
    IEnumerator RelicAuraLoop()
    {
        while (isShowing)
        {
            bool anyRelic = false;
            float t = Time.unscaledTime;
            for (int i = 0; i < 3; i++)
            {
                if (!cardIsRelic[i]) continue;
                anyRelic = true;
                float hue = Mathf.Repeat(t * 0.16f, 1f);
                if (cardFrameBorders[i] != null)
                    cardFrameBorders[i].color = Color.HSVToRGB(hue, 0.55f, 1f);
                if (cardGlows[i] != null)
                {
                    Color g = Color.HSVToRGB(Mathf.Repeat(hue + 0.45f, 1f), 0.42f, 1f);
                    float pulse = 0.42f + 0.22f * Mathf.Sin(t * 2.4f);
                    cardGlows[i].color = new Color(g.r, g.g, g.b, pulse);
                }
                var segs = cardLevelSegs[i];
                if (segs != null)
                {
                    for (int s = 0; s < segs.Length; s++)
                    {
                        var img = segs[s];
                        if (img == null || !img.gameObject.activeSelf) continue;
                        // Offsetting the hue by 0.07 per pip index makes the colour appear to run
                        // along the bar.
                        Color c = Color.HSVToRGB(Mathf.Repeat(t * 0.22f - s * 0.07f, 1f), 0.60f, 1f);
                        img.color = new Color(c.r, c.g, c.b, 1f);
                    }
                }
            }
            if (!anyRelic) yield break;
            yield return null;
        }
    }

    /// <summary>
    /// A 0.4 s pulse that scales the title up to 1.2 and blends it to white at 0.2 s, then restores
    /// scale 1 and the base yellow.
    /// </summary>
    IEnumerator TitleSparkle()
    {
        if (titleText == null) yield break;
        var t = titleText.transform;
        Color baseColor = new Color(1f, 0.9f, 0.3f);
        Color shimmerColor = Color.white;
        float elapsed = 0f;
        float duration = 0.4f;

        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            float p = elapsed / duration;
            float s = 1f + Mathf.Sin(p * Mathf.PI) * 0.2f;
            t.localScale = Vector3.one * s;
            titleText.color = Color.Lerp(baseColor, shimmerColor, Mathf.Sin(p * Mathf.PI));
            yield return null;
        }

        t.localScale = Vector3.one;
        titleText.color = baseColor;
    }

    /// <summary>
    /// Draws a 16×16 four-point star from two thin perpendicular bars. Each bar fades to zero 0.2
    /// of the half-width from its centre line and reaches about 0.83 of the half-width along its
    /// length. A faint core disc of radius 0.5 adds at most 0.25 alpha.
    /// </summary>
    Sprite CreateSparkleSprite()
    {
        int size = 16;
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;
        Color[] pixels = new Color[size * size];
        float center = (size - 1) * 0.5f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = (x - center) / center;
                float dy = (y - center) / center;
                float vert = Mathf.Max(0f, 1f - Mathf.Abs(dy) * 5f) * Mathf.Max(0f, 1f - Mathf.Abs(dx) * 1.2f);
                float horiz = Mathf.Max(0f, 1f - Mathf.Abs(dx) * 5f) * Mathf.Max(0f, 1f - Mathf.Abs(dy) * 1.2f);
                float core = Mathf.Max(0f, 1f - (dx * dx + dy * dy) * 4f);
                float alpha = Mathf.Clamp01(Mathf.Max(vert, horiz) + core * 0.25f);
                pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
            }
        }
        tex.SetPixels(pixels);
        tex.Apply();
        return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
    }

    /// <summary>
    /// Spawns one sparkle every 0.05 s of real time (20 per second). Since each lives 1 to 1.8 s,
    /// roughly 20 to 36 are alive at once.
    /// </summary>
    IEnumerator SparkleSpawnLoop()
    {
        var wait = new WaitForSecondsRealtime(0.05f);
        while (isShowing)
        {
            SpawnOneSparkle();
            yield return wait;
        }
    }

    void SpawnOneSparkle()
    {
        if (sparkleContainer == null || sparkleSprite == null) return;
        // The container's rect is pivot-relative, and its default centred pivot matches the
        // sparkle's centred anchor, so xMin..xMax spans the container's full width.
        Rect rect = sparkleContainer.rect;

        GameObject go = new GameObject("Sparkle");
        var rt = go.AddComponent<RectTransform>();
        rt.SetParent(sparkleContainer, false);
        rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);

        var img = go.AddComponent<Image>();
        img.sprite = sparkleSprite;
        img.raycastTarget = false;

        rt.anchoredPosition = new Vector2(
            UnityEngine.Random.Range(rect.xMin, rect.xMax),
            UnityEngine.Random.Range(rect.yMin, rect.yMax));

        StartCoroutine(AnimateSparkle(go, rt, img));
    }

    /// <summary>
    /// Over a random 1-1.8 s the sparkle rises 30-70 units with up to ±28 sideways drift, grows 1.5
    /// to 2.4 times larger and spins. Its alpha follows sin(πp), fading 0 → 1 → 0, and the object
    /// is destroyed at the end.
    /// </summary>
    IEnumerator AnimateSparkle(GameObject go, RectTransform rt, Image img)
    {
        float duration = UnityEngine.Random.Range(1.0f, 1.8f);
        float startSize = UnityEngine.Random.Range(10f, 22f);
        float endSize = startSize * UnityEngine.Random.Range(1.5f, 2.4f);
        Vector2 startPos = rt.anchoredPosition;
        Vector2 drift = new Vector2(
            UnityEngine.Random.Range(-28f, 28f),
            UnityEngine.Random.Range(30f, 70f));
        Color tint = Color.Lerp(new Color(1f, 0.88f, 0.45f), Color.white, UnityEngine.Random.value);
        float rotStart = UnityEngine.Random.Range(0f, 360f);
        float rotSpeed = UnityEngine.Random.Range(-200f, 200f);

        float elapsed = 0f;
        // The null checks end the loop early when Hide has destroyed the sparkle.
        while (elapsed < duration && go != null && rt != null && img != null)
        {
            elapsed += Time.unscaledDeltaTime;
            float p = elapsed / duration;

            rt.anchoredPosition = startPos + drift * p;
            rt.localRotation = Quaternion.Euler(0f, 0f, rotStart + rotSpeed * p);

            float size = Mathf.Lerp(startSize, endSize, p);
            rt.sizeDelta = new Vector2(size, size);

            float alpha = Mathf.Sin(p * Mathf.PI);
            img.color = new Color(tint.r, tint.g, tint.b, alpha);
            yield return null;
        }

        if (go != null) Destroy(go);
    }

    GameObject CreateUIObject(string name, Transform parent)
    {
        // Parenting without keeping world position makes the child's local transform start at zero
        // under its parent; adding a RectTransform turns it into a UI object.
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<RectTransform>();
        return go;
    }

    /// <summary>
    /// Removes the event handler so the manager no longer calls into a destroyed overlay.
    /// </summary>
    void OnDestroy()
    {
        if (AttackSlotManager.Instance != null)
            AttackSlotManager.Instance.OnLevelUpChoicesReady -= ShowChoices;
    }
}
