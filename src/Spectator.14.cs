/*
 * Holds the state of the Spectator Godot node, which has no methods here: texture caches keyed by
 * strings, tuples and integers, fixed screen rectangles and hex palettes for drawing, many panel
 * flags and counters, and the in-flight tasks for the observer and player connections. Only the
 * field initialisers run here, when the node is constructed. They create the cancellation source,
 * the measurement recorder, the empty caches and the fixed-size texture arrays. Every other field
 * keeps its language default of false, 0 or null until something assigns it.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace Zenvorix.Spectator;

public partial class Spectator : Node2D
{
    /// <summary>
    /// Raw image data per ulong key: the width and height in pixels together with the Rgba byte
    /// array.
    /// </summary>
    private readonly Dictionary<ulong, (int Width, int Height, byte[] Rgba)> appearanceSources = new();
    private readonly Dictionary<string, Texture2D> appearanceSprites = new();
    /// <summary>
    /// ageArtwork, poseArtwork and walkingArtwork share one tuple shape: a texture, a palette key
    /// string and a Vector2 size.
    /// </summary>
    private readonly Dictionary<string, (Texture2D Texture, string PaletteKey, Vector2 Size)> ageArtwork = new();
    private bool tradeGiving = true;
    private int buildWidth = 4, buildHeight = 4;
    private ClientTradeBundle tradeGive = new(), tradeReceive = new();
    /// <summary>
    /// Has seven operation strings, so a valid position runs from 0 to 6.
    /// </summary>
    private readonly string[] buildOperations = ["nueva", "ampliar", "pared", "puerta", "demoler_pared", "demoler_puerta", "romper_pared"];
    /// <summary>
    /// Is a grid of 2 rows by 6 columns; FloorTones and PavingTones below each hold six colours.
    /// </summary>
    private readonly Texture2D[,] indoorFloors = new Texture2D[2, 6];
    private string choiceContext = "", choiceDetailText = "";
    private string[] visibleChoiceLabels = [];
    private string[] visibleChoiceKeys = [];
    /// <summary>
    /// Starts with a fixed status text; the private setter means only this class can change it.
    /// </summary>
    public string ConnectionState { get; private set; } = "Conectando al mundo…";
    /// <summary>
    /// Starts at (20, 24) with Zoom at 1, and both have private setters.
    /// </summary>
    public Vector2 Camera { get; private set; } = new(20, 24);
    public float Zoom { get; private set; } = 1;
    /// <summary>
    /// Is created once with the node, so its token exists before any connection work begins.
    /// </summary>
    private readonly CancellationTokenSource shutdown = new();
    private double blendSeconds = 1;
    private readonly Dictionary<long,Vector2> previous = new();
    private readonly List<WorldEvent> history = new();
    private readonly Texture2D[] props=new Texture2D[16], terrain=new Texture2D[4];
    /// <summary>
    /// GetEnvironmentVariable returns null when the variable is unset, and that null is passed to
    /// the constructor unchanged.
    /// </summary>
    private readonly ClientFrameMeasurements clientMeasurements = new(System.Environment.GetEnvironmentVariable("ZENVORIX_CLIENT_MEASUREMENTS_FILE"));
    /// <summary>
    /// Is a 4 by 8 texture grid; ExteriorColors below is also four sets of four colours.
    /// </summary>
    private readonly Texture2D[,] exteriorGround=new Texture2D[4,8];
    private readonly Texture2D[] exteriorWater=new Texture2D[8];
    private readonly Texture2D[] plazaEdges=new Texture2D[16];
    private readonly Dictionary<Vector2I,Texture2D> exteriorTrail=new();
    private readonly Dictionary<Vector2I,(Ground Origin,Ground Target,float Progress)> groundStyles=new();
    private List<TerritoryView> knownBiomes=new();
    /// <summary>
    /// Rect2 takes x, y, width, height, so this covers x 336 to 528 and y 94 to 286.
    /// </summary>
    private static readonly Rect2 BlueprintArea=new(336,94,192,192);
    /// <summary>
    /// Godot parses each six-digit hex string as RGB with alpha 1.
    /// </summary>
    private static readonly Color DeepWood=new("35291f"),Wood=new("755238"),WoodLight=new("a57d55"),StoneFace=new("665d51"),
        StoneTop=new("a99a7c"),StoneDark=new("443b33");
    private static readonly Color[] FloorTones={new("634936"),new("70523a"),new("654c3e"),new("78563c"),new("5e4736"),new("6e503a")},
        PavingTones={new("645c50"),new("746b58"),new("675e54"),new("796c58"),new("60584e"),new("70624f")};
    private static readonly Rect2 ChoiceRows=new(78,98,482,120);
    /// <summary>
    /// SceneArea spans the full 640-pixel width from y 32 to 282; MiniArea covers x 519 to 630 and
    /// y 42 to 118.
    /// </summary>
    private static readonly Rect2 SceneArea=new(0,32,640,250), MiniArea=new(519,42,111,76),MapArea=new(152,43,336,224);
    private static readonly Color Ink=new("11151d"),Paper=new("eee8d5"),Gold=new("ecc57d"),Muted=new("afb9b6");
    private static readonly Color[][] ExteriorColors = [[new("4c623a"),new("415633"),new("596c41"),new("73794a")],
        [new("40543b"),new("354932"),new("4d6041"),new("6c6946")],[new("676447"),new("58563f"),new("76704d"),new("90805a")],
        [new("455d4c"),new("3b5243"),new("536a52"),new("7e8060")]];
    private static readonly Color StoneMortar=new("675b46");
    /// <summary>
    /// Creates six default appearances, the same count as the six entries in FaceRaces.
    /// </summary>
    private readonly CharacterAppearance[] faceSamples=Enumerable.Range(0,6).Select(_=>new CharacterAppearance()).ToArray();
    private static readonly string[] FaceRaces=["humano","enano","elfo","orco","goblin","troll"];
    private FamilyRow[] familyPresentedRows=[];
    private readonly Dictionary<string,Texture2D> infantSprites=new();
    private readonly Dictionary<(string population,string step),(Texture2D texture,Vector2 anchor)> naturalArtwork=new();
    private Texture2D[] activityIcons=[];
    /// <summary>
    /// Both page buttons are 24 by 20 on the same row, one starting at x 465 and the other at x
    /// 544.
    /// </summary>
    private static readonly Rect2 ActionPreviousPage=new(465,64,24,20),ActionNextPage=new(544,64,24,20);
    /// <summary>
    /// A 224-pixel square covering x 210 to 434 and y 46 to 270.
    /// </summary>
    private static readonly Rect2 GlyphArea=new(210,46,224,224);
    private readonly Dictionary<long,double> visibleMovingUntil=new();
    private readonly Dictionary<long,double> activityCaptionAfter=new();
    private readonly Dictionary<long,string> previousVisibleActivity=new();
    private readonly Dictionary<long,long> heardSpeechSequence=new();
    private readonly List<ObservedBubble> observedBubbles=new();
    private string playerPendingKind="",playerMessage="Consulta tu cuenta para entrar al mundo.";
    private readonly Dictionary<string,(Texture2D Texture,string PaletteKey,Vector2 Size)> poseArtwork=new();
    private readonly Dictionary<string, (Texture2D Texture, string PaletteKey, Vector2 Size)> walkingArtwork=new();
    /// <summary>
    /// These three counters start at 1 rather than 0.
    /// </summary>
    private int glyphCells=1,glyphTargets=1,glyphTicks=1;
    private readonly string[] combatParts=["torso","cabeza","brazo_izq","brazo_der","pierna_izq","pierna_der"];
    private readonly List<(string kind,List<Vector2> points,int symbol)> glyphStrokes=new();
    private readonly List<long> aimedTargets=new();
    /// <summary>
    /// Is built from float components rather than hex: a dark, mostly blue, fully opaque colour.
    /// </summary>
    private static readonly Color NightInk=new(.04f,.08f,.18f,1);
    private static readonly Color ValdeluzStone=new("e4d7ba"),ValdeluzTimber=new("e5ebef");
    private static readonly Color[] MeadowColors={new("485c35"),new("4c6037"),new("52663b"),new("435732"),new("3e512e"),new("617446")};
    private static readonly Color[] PathColors={new("8b7350"),new("917855"),new("846c4d"),new("7a6547"),new("a28a63"),new("68583d")};
    private readonly Texture2D[] valdeluzMeadow=new Texture2D[8];
    private readonly Dictionary<(int,int),Texture2D> valdeluzPaths=new();
    private readonly Dictionary<string, (Texture2D Texture, Vector2 Size)> worldProps = new();
    /// <summary>
    /// Is the pixel size of one Valdeluz tile; a tile at column 3 therefore begins 96 pixels in.
    /// </summary>
    private const int ValdeluzTilePixels = 32;
    private const double VisibleFrameSeconds = .75;
    /// <summary>
    /// All these flags start false.
    /// </summary>
    private bool actionsOpen, aimedCombatSpell, buildAiming, choiceChangedRequiresSelection, choiceDetailsOpen, confirmAbandon, confirmDisconnect, connected, dragging,
        faceGalleryInfants, glyphOpen, journalOpen, naturalVisualReplay, nurseryOverview, playerOnly, playerMessageError, quitAfterPlayer, verificationWorldProps;
    private LineEdit agencyQuantity, agencyCoins, playerName, search;
    private string agencyPanel, agencyDetailReturn, aimedCombatMove, faceGalleryOutput, hostileConfirmation, playerGroup, tacticsGroup, verificationWalkingPage, verificationPosePage;
    /// <summary>
    /// choiceFocus starts at -1, while every other counter on this line starts at 0.
    /// </summary>
    private int agencyPage, birthRace, birthRegion, birthHome, birthCare, buildOperation, choiceFocus = -1, choiceDetailPage, chronicleOffset, combatTarget, combatPart,
        cosmeticHair, cosmeticClothing, glyphPage, glyphSelected, glyphEffect, journalPage, journalTab, playerMovementRequests, residentOffset, tacticsPage;
    private long agencyTarget, agencyOffer, agencyRevision, aimedSheet, buildHouse, lastSequence;
    private Vector2I buildAt;
    private float animation, infantReferenceHeight;
    private double mobilityNoticeUntil, nextPoll, playerNextPoll, playerQuitDeadline, progressedAt, receivedAt;
    private ObserverConnection connection;
    private Texture2D westBank, eastBank, valdeluzLanternLit, valdeluzLantern, valdeluzTwilight, valdeluzNight;
    private FamilyRow familySelection;
    private Font font;
    private ObserverFrame nurseryFrame, ownFrame;
    /// <summary>
    /// Both tasks are null until a request is started.
    /// </summary>
    private System.Threading.Tasks.Task<ObserverFrame> pending;
    private JsonElement playerAccount;
    private PlayerConnection playerConnection;
    private System.Threading.Tasks.Task<JsonElement> playerPending;
    private Action queuedPlayerAction;
    /// <summary>
    /// A nullable tuple that stays null until a landscape submission is recorded.
    /// </summary>
    private (string, int, int, int, int, Vector2I?)? submittedLandscape;
    /// <summary>
    /// The glyph pointer: it follows the mouse over the glyph panel and is sampled every frame
    /// while a stroke is open, so a stroke started with Space grows as it moves. painting holds the
    /// open stroke's points, null when none.
    /// </summary>
    private readonly InputEventMouseMotion paint = new();
    private List<Vector2> painting;
}
