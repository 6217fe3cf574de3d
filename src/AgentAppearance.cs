/*
 * Builds and draws a randomized layered character from a sprite sheet, and keeps that look stable
 * through saves and facing changes. The first instance to spawn loads a shared static index that
 * sorts every sheet sprite by gender, part, facing, agent type and a numeric sequence, all parsed
 * from the sprite name. GenerateIdentity seeds Unity's global random generator with a per-instance
 * seed and draws one front-facing sprite per part, plus hair and skin colors. ApplyIdentity writes
 * those sprites, colors and flips into the CompositeSprite's first layer. Other facings are
 * derived from the front identity by matching sequence, then cached per facing. Only the seed is
 * saved, so a load regenerates the same draws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.Text.RegularExpressions;


public class AgentAppearance : MonoBehaviour, IJsonSaveable
{
    /// <summary>
    /// Sprite-name keywords select every value except FlightAttendant. Any marks sprites shared by
    /// all types, and the pickers fall back to it.
    /// </summary>
    public enum AgentType
    {
        Passenger,Security,Construction,Janitor
        ,Gate
        ,Food,Ramp
        ,Shopping
        ,FlightCrew
        ,FlightAttendant
        ,Administrator,Laborer,Any
    }
    public enum Part
    {
        None,
        Top,
        Bottom,
        Hair,
        Eyes,
        Mouth,
        Head,
        Body,
        Hands,
        Hat,
        AccessoryAboveBody,
        AccessoryBehindBody,
        AccessoryAboveAll,
    }
    public enum Facing
    {
        None, Front, Back, Left, Right
    }
    public enum Gender
    {
        Neutral, Male, Female,
    }
    /// <summary>
    /// One indexed sprite with the attributes parsed from its name. The sequence string links the
    /// same garment across facings.
    /// </summary>
    public class FeatureSet
    {
        public Gender gender;
        public Part part;
        public Facing facing;
        public string sequence;
        public Sprite sprite;
        string sprite_name;
        public AgentType agent_type;
        public FeatureSet() { }
        public FeatureSet(Sprite sprite) {
            this.sprite = sprite;
            this.sprite_name = sprite.name;
        }

        /// <summary>
        /// Finds the sprite of the same garment for another facing. It must have the same part and
        /// sequence, and a gender and agent type that match or are Neutral/Any. The first match in
        /// the set's enumeration order wins. If nothing matches, this same front sprite is
        /// returned, so a missing variant still shows something.
        /// </summary>
        public FeatureSet GetFacingInSequence(HashSet<FeatureSet> index, Facing newFacing)
        {

            if(newFacing == facing)
            {
                return this;
            }

            var results = index
                .Where(e => 
                {
                    return
                            (e.gender == gender || e.gender == Gender.Neutral)
                            && e.part == part
                            && (e.agent_type == agent_type || e.agent_type == AgentType.Any)
                            && e.sequence == sequence
                            && e.facing == newFacing;
                })
                .ToList();

            return results.Count > 0 ? results[0] : this;
        }
    }
    private class AgentAppearanceData
    {
        public int Seed;
    }
    /// <summary>
    /// One complete look for one facing. getIdentityForFacing copies gender and colors from the
    /// front identity and swaps only the part sprites.
    /// </summary>
    public class Identity
    {
        public Gender gender;
        public FeatureSet top;
        public FeatureSet bottom;
        public FeatureSet hair;
        public FeatureSet eyes;
        public FeatureSet mouth;
        public FeatureSet hat;
        public Facing facing;
        public Color hairColor, skinColor;

        public Identity() { }

        public void RandomizeGender()
        {
            // Range(0, 100) on ints yields 0–99, so 48 of the 100 values give Female.
            gender = UnityEngine.Random.Range(0, 100) < 48 ? Gender.Female : Gender.Male;
        }

        public override string ToString() {
            // Returns a label followed by the hair color, for debugging.
            return "头发颜色：" + hairColor.ToString();
        }
    }
    public bool HasHat;
    public Sprite Accessory;
    public List<AgentType> AllowedType = new List<AgentType>();
    /// <summary>
    /// -1 means no seed has been chosen yet. GenerateIdentity picks one, and OnPool resets it to
    /// -1.
    /// </summary>
    private int RandomSeed = -1;
    /// <summary>
    /// Caches one Identity per requested facing. It must be cleared whenever the identity is
    /// regenerated, because GenerateIdentity uses Dictionary.Add, which throws if the key already
    /// exists.
    /// </summary>
    public Dictionary<Facing, Identity> _our_identities_by_facing = new Dictionary<Facing, Identity>();
    public Identity identity;
    public CompositeSprite cs;
    private static List<Color> hair_colors = new List<Color>();
    /// <summary>
    /// The static caches below are shared by all agents. They hold the first indexed
    /// Head/Body/Hands sprite for each facing group, whatever the agent's gender or type.
    /// </summary>
    private static Dictionary<Part, FeatureSet> baseFeatures_Front = new Dictionary<Part, FeatureSet>();
    private static Dictionary<Part, FeatureSet> baseFeatures_Right = new Dictionary<Part, FeatureSet>();
    public static HashSet<FeatureSet> index = new HashSet<FeatureSet>();
    /// <summary>
    /// Set by BendLegs so ApplyIdentity keeps the sitting body after a facing change.
    /// </summary>
    private bool squattyBody;
    private static Dictionary<Facing, Sprite> sittingBody = new Dictionary<Facing, Sprite>(2);
    /// <summary>
    /// Set by HideTorso so ApplyIdentity does not restore the body color with skin color.
    /// </summary>
    private bool hiddenTorso;

    /// <summary>
    /// Scratch fields used only inside getIdentityForFacing.
    /// </summary>
    Facing searchFacing;
    Identity next_identity;
    GameObject IJsonSaveable.gameObject { get { return base.gameObject; } }

    #region IJsonSaveable

    public object GetData(object obj = null)
    {
        // Only the seed is persisted. The sprites and colors are rebuilt from it on load.
        return new AgentAppearanceData() { Seed = RandomSeed };
    }

    public void ReturnData(object obj)
    {
        AgentAppearanceData ret = obj as AgentAppearanceData;
        // The cache and identity are reset before regenerating, so GenerateIdentity's Add on the
        // Front key cannot collide with an old entry.
        RandomSeed = ret.Seed;
        _our_identities_by_facing.Clear();
        identity = null;
        ApplyIdentity(GenerateIdentity());
    }

    #endregion

    public void OnSpawn()
    {

        // The order below matters. Hair colors and the index must exist before GenerateIdentity
        // reads them, and ShowTorso reads identity.skinColor, so an identity must exist by then.
        cs.mesh_renderer.sortingLayerName = "Entities";

        InitHairColors();
        LoadIndex();
        // Color.clear equals the default all-zero Color, so an Identity whose hair color was never
        // set counts as not generated. GenerateIdentity assigns the identity field itself, so its
        // return value is not needed here.
        if (identity == null || identity.hairColor == Color.clear)
        {
            GenerateIdentity();
        }
        ShowTorso();
        ShowBottom();
        ApplyIdentity(identity);
    }
    public void OnPool()
    {
        // Clearing all three pieces makes the next OnSpawn draw a fresh seed and a fresh look.
        identity = null;
        _our_identities_by_facing.Clear();
        RandomSeed = -1;
    }

	// Use this for initialization
	void Start () {
        // cs must be found before OnSpawn, which writes to its renderer and layers.
        cs = GetComponentInChildren<CompositeSprite>();

        DepthSortByY sorter = this.gameObject.GetComponent<DepthSortByY>();
        sorter.DepthHeight = 2;
        sorter.RequiresContinuousUpdate = true;
        sorter.Init(null);

        OnSpawn();

    }

    /// <summary>
    /// The index is static and filled once. Later instances reuse it because the count is non-zero.
    /// </summary>
    private void LoadIndex()
    {
        //index all sprites and map into sets
        if (AgentAppearance.index.Count() == 0)
        {
            foreach (Sprite sprite in Resources.LoadAll<Sprite>("Spritesheets/SpriteSheets/CharactersSheet0001"))
            {
                AgentAppearance.index.Add(GetFeatureSet(sprite));
            }
        }
    }
    private FeatureSet GetFeatureSet(Sprite sprite)
    {
        return new FeatureSet(sprite)
        {
            agent_type = this.GetAgentType(sprite),
            gender = this.GetGender(sprite),
            part = this.GetPart(sprite),
            facing = this.GetFacing(sprite),
            sequence = this.GetSequence(sprite)
        };
    }

    /// <summary>
    /// Substring tests run in order and the first hit wins. A name matching no keyword becomes Any,
    /// which the pickers use as a fallback pool.
    /// </summary>
    private AgentType GetAgentType(Sprite sprite)
    {
        if(sprite.name.ToLower().Contains("tconstruction"))return AgentType.Construction;
        if(sprite.name.ToLower().Contains("tjanitor"))return AgentType.Janitor;
        if(sprite.name.ToLower().Contains("tgate"))return AgentType.Gate;
        if(sprite.name.ToLower().Contains("tpax"))return AgentType.Passenger;
        if(sprite.name.ToLower().Contains("tsecurity"))return AgentType.Security;
        if(sprite.name.ToLower().Contains("tfood"))return AgentType.Food;
        if(sprite.name.ToLower().Contains("tretail"))return AgentType.Shopping;
        if(sprite.name.ToLower().Contains("tramp"))return AgentType.Ramp;
        if(sprite.name.ToLower().Contains("tpilot"))return AgentType.FlightCrew;
        if(sprite.name.ToLower().Contains("tadmin"))return AgentType.Administrator;
        if(sprite.name.ToLower().Contains("tlabor"))return AgentType.Laborer;
        return AgentType.Any; 
    }
    private Gender GetGender(Sprite sprite)
    {
        // "female" is tested first because it contains "male". The reverse order would tag every
        // female sprite as Male.
        if (sprite.name.ToLower().Contains("female"))
        {
            return Gender.Female;
        }
        else if (sprite.name.ToLower().Contains("male"))
        {
            return Gender.Male;
        }
        else
        {
            return Gender.Neutral;
        }
    }
    private Part GetPart(Sprite sprite)
    {
        // The first keyword found decides the part. For example, a name containing both "head" and
        // "body" becomes Head. Names with none of these keywords get None. The accessory parts are
        // never produced here.
        if (sprite.name.ToLower().Contains("_hat"))
        {
            return Part.Hat;
        }
        else if (sprite.name.ToLower().Contains("top"))
        {
            return Part.Top;
        }
        else if (sprite.name.ToLower().Contains("bottom"))
        {
            return Part.Bottom;
        }
        else if (sprite.name.ToLower().Contains("hair"))
        {
            return Part.Hair;
        }
        else if (sprite.name.ToLower().Contains("eyes"))
        {
            return Part.Eyes;
        }
        else if (sprite.name.ToLower().Contains("mouth"))
        {
            return Part.Mouth;
        }
        else if (sprite.name.ToLower().Contains("head"))
        {
            return Part.Head;
        }
        else if (sprite.name.ToLower().Contains("body"))
        {
            return Part.Body;
        }
        else if (sprite.name.ToLower().Contains("hands"))
        {
            return Part.Hands;
        }
        return Part.None;
    }
    /// <summary>
    /// No sprite is tagged Left. Left is drawn by flipping the Right sprite (see
    /// getIdentityForFacing and ApplyIdentity).
    /// </summary>
    private Facing GetFacing(Sprite sprite)
    {
        if (sprite.name.ToLower().Contains("front"))
        {
            return Facing.Front;
        }
        else if (sprite.name.ToLower().Contains("back"))
        {
            return Facing.Back;
        }
        else if (sprite.name.ToLower().Contains("right"))
        {
            return Facing.Right;
        }
        return Facing.None;
    }
    private string GetSequence(Sprite sprite)
    {
        // Takes the longest run of digits. OrderByDescending is stable, so a tie goes to the
        // earliest run. For example, "hair_12_front_3" gives "12".
        var matches =
            Regex.Matches(sprite.name.ToLower(), "\\d+")
            .Cast<Match>()
            .OrderByDescending(m => m.Length);

        return matches.Count() > 0 ? matches.First().Value : "NO_SEQUENCE";
    }
    private Identity GenerateIdentity()
    {
        identity = new Identity();

        // Captures the global random state so it can be restored after the seeded draws. Other
        // game code then sees no change from this method.
        var temp_rnd = UnityEngine.Random.state;

        var randomSeedUsed = false;
        if (RandomSeed == -1)
        {
            // Set seed
            RandomSeed = UnityEngine.Random.Range(-25000, 25000);
            temp_rnd = UnityEngine.Random.state;
        }
        // Seeding makes the draws below repeat exactly for the same seed. Reordering or adding
        // draws changes the look rebuilt from saved seeds.
        UnityEngine.Random.InitState(RandomSeed);
        randomSeedUsed = true;
        
        identity.RandomizeGender();

        // Tops match only AllowedType[0], while the other parts accept any entry of AllowedType.
        // AllowedType therefore needs at least one entry. When the typed pool is empty, each part
        // falls back to the Any pool.
        var tops = index.Where(e => (e.gender == identity.gender || e.gender == Gender.Neutral) && e.facing == Facing.Front && e.part == Part.Top && e.agent_type == AllowedType[0]).ToList();
            if(tops.Count == 0){
                tops = index.Where(e => (e.gender == identity.gender || e.gender == Gender.Neutral) && e.facing == Facing.Front && e.part == Part.Top && e.agent_type == AgentType.Any).ToList();
            }
        var bottoms = index.Where(e => (e.gender == identity.gender || e.gender == Gender.Neutral) && e.facing == Facing.Front && e.part == Part.Bottom && AllowedType.Contains(e.agent_type)).ToList();
            if(bottoms.Count == 0){
                bottoms = index.Where(e => (e.gender == identity.gender || e.gender == Gender.Neutral) && e.facing == Facing.Front && e.part == Part.Bottom && e.agent_type == AgentType.Any).ToList();
            }
        var hairs = index.Where(e => (e.gender == identity.gender || e.gender == Gender.Neutral) && e.facing == Facing.Front && e.part == Part.Hair && AllowedType.Contains(e.agent_type)).ToList();
            if(hairs.Count == 0){
                hairs = index.Where(e => (e.gender == identity.gender || e.gender == Gender.Neutral) && e.facing == Facing.Front && e.part == Part.Hair && e.agent_type == AgentType.Any).ToList();
            }
        var eyes = index.Where(e => (e.gender == identity.gender || e.gender == Gender.Neutral) && e.facing == Facing.Front && e.part == Part.Eyes && AllowedType.Contains(e.agent_type)).ToList();
            if(eyes.Count == 0){
                eyes = index.Where(e => (e.gender == identity.gender || e.gender == Gender.Neutral) && e.facing == Facing.Front && e.part == Part.Eyes && e.agent_type == AgentType.Any).ToList();
            }
        var mouths = index.Where(e => (e.gender == identity.gender || e.gender == Gender.Neutral) && e.facing == Facing.Front && e.part == Part.Mouth && AllowedType.Contains(e.agent_type)).ToList();
            if(mouths.Count == 0){
                mouths = index.Where(e => (e.gender == identity.gender || e.gender == Gender.Neutral) && e.facing == Facing.Front && e.part == Part.Mouth && e.agent_type == AgentType.Any).ToList();
            }

            // The hat is drawn before the other parts, so toggling HasHat shifts every later
            // random draw and changes the rest of the look for the same seed.
            if(HasHat) {
                var hats = index.Where(e => (e.gender == identity.gender || e.gender == Gender.Neutral) && e.facing == Facing.Front && e.part == Part.Hat  && AllowedType.Contains(e.agent_type)).ToList();
                if(hats.Count == 0){
                    hats = index.Where(e => (e.gender == identity.gender || e.gender == Gender.Neutral) && e.facing == Facing.Front && e.part == Part.Hat  && e.agent_type == AgentType.Any).ToList();
                }
                identity.hat = hats[UnityEngine.Random.Range(0, hats.Count)];
            }






        // Range(0, Count) on ints excludes Count, so any list entry can be picked. An empty pool
        // after the fallback would throw here.
        identity.top = tops[UnityEngine.Random.Range(0, tops.Count)];
        identity.bottom = bottoms[UnityEngine.Random.Range(0, bottoms.Count)];
        identity.hair = hairs[UnityEngine.Random.Range(0, hairs.Count)];
        identity.eyes = eyes[UnityEngine.Random.Range(0, eyes.Count)];
        identity.mouth = mouths[UnityEngine.Random.Range(0, mouths.Count)];



        identity.facing = Facing.Front;
        // Colors are drawn last, from the same seeded sequence.
        identity.hairColor = GetHairColor();
        identity.skinColor = GetSkinColor();

        //Sheet And Sequence Are Required for further creation of our same identities
        _our_identities_by_facing.Add(identity.facing, identity);

        if (randomSeedUsed)
        {
            // Always runs, since randomSeedUsed is set unconditionally above.
            UnityEngine.Random.state = temp_rnd;
        }

        return identity;
    }

    /// <summary>
    /// Maps each part to its slot in cs.SpriteLayers[0]. None and any unlisted part fall through to
    /// slot 10, the same slot as AccessoryAboveAll.
    /// </summary>
    public static int bodyPartIndex(Part part)
    {
        switch (part)
        {
            case Part.AccessoryBehindBody:
                return 0;

            case Part.AccessoryAboveAll:
                return 10;

            case Part.Body:
                return 1;
            case Part.Bottom:
                return 2;
            case Part.Top:
                return 3;
            case Part.Head:
                return 4;
            case Part.Mouth:
                return 5;
            case Part.Eyes:
                return 6;
            case Part.Hair:
                return 7;
            case Part.AccessoryAboveBody:
                return 8;
            case Part.Hands:
                return 9;
            case Part.Hat:
                return 11;
        }
        return 10;
    }

    /// <summary>
    /// Seating raises the whole composite by 0.2, raises the legs a further 0.1, and swaps in the
    /// sitting body. Standing resets both offsets and restores the base body for the current
    /// facing.
    /// </summary>
    public void BendLegs(bool do_it = true)
    {
        if (do_it)
        {

            cs.offset = new UnityEngine.Vector2(0,0.2f);

            cs.SpriteLayers[0].Get(bodyPartIndex(Part.Bottom)).offset = new UnityEngine.Vector2(0,0.1f);
            cs.SpriteLayers[0].Get(bodyPartIndex(Part.Body)).sprite = this.GetSittingBody(this.identity.facing);

            // Remembered so a later facing change through ApplyIdentity keeps the sitting body.
            squattyBody = true;
        }
        else
        {

            squattyBody = false;

            cs.offset = new UnityEngine.Vector2(0,0f);
            cs.SpriteLayers[0].Get(bodyPartIndex(Part.Bottom)).offset = new UnityEngine.Vector2(0,0);

            cs.SpriteLayers[0].Get(bodyPartIndex(Part.Body)).sprite = this.GetBaseFeature(Part.Body, this.identity.facing).sprite;
        }


        cs.ApplySprites();
    }
    public void HideTorso()
    {
        // Transparent color hides the layers while keeping their sprites. Setting hiddenTorso
        // stops ApplyIdentity from recoloring the body. ApplyIdentity never sets the Bottom color,
        // so the bottom stays hidden too.
        cs.SpriteLayers[0].Get(bodyPartIndex(Part.Body)).color = Color.clear;
        cs.SpriteLayers[0].Get(bodyPartIndex(Part.Bottom)).color = Color.clear;

        hiddenTorso = true;
        cs.ApplySprites();
    }
    public void ShowTorso()
    {
        // The body takes the skin tint and the clothing layer goes back to untinted white, so
        // identity must already be set.
        cs.SpriteLayers[0].Get(bodyPartIndex(Part.Body)).color = this.identity.skinColor;
        cs.SpriteLayers[0].Get(bodyPartIndex(Part.Bottom)).color = UnityEngine.Color.white;

        hiddenTorso = false;
        cs.ApplySprites();
    }
    public void HideBottom()
    {
        // Unlike HideTorso, this sets no flag. ApplyIdentity does not change the Bottom color, so
        // the hidden state still lasts across facing changes.
        cs.SpriteLayers[0].Get(bodyPartIndex(Part.Bottom)).color = Color.clear;
        cs.ApplySprites();
    }
    public void ShowBottom()
    {
        cs.SpriteLayers[0].Get(bodyPartIndex(Part.Bottom)).color = Color.white;
        cs.ApplySprites();
    }

    public Sprite GetSittingBody(Facing facing)
    {
        // Filled lazily once and shared by all agents. Front, Back and None use the front sitting
        // sprite, and Left and Right use the right one.
        if (sittingBody.Count == 0)
        {
            sittingBody.Add(Facing.Right, SpriteManager.Get("bodyASat_Right"));
            sittingBody.Add(Facing.Front, SpriteManager.Get("bodyASat_Front"));
        }
        if (facing == Facing.None || facing == Facing.Front || facing == Facing.Back)
        {
            return sittingBody[Facing.Front];
        }
        return sittingBody[Facing.Right];
    }


    private void ApplyIdentity(Identity newIdentity)
    {
        // The clothing and face sprites come from the identity, while head, hands and body come
        // from the shared base features for the facing.
        cs.SpriteLayers[0].Get(bodyPartIndex(Part.Hair)).sprite = newIdentity.hair.sprite;
        cs.SpriteLayers[0].Get(bodyPartIndex(Part.Top)).sprite = newIdentity.top.sprite;
        cs.SpriteLayers[0].Get(bodyPartIndex(Part.Bottom)).sprite = newIdentity.bottom.sprite;
        cs.SpriteLayers[0].Get(bodyPartIndex(Part.Mouth)).sprite = newIdentity.mouth.sprite;
        cs.SpriteLayers[0].Get(bodyPartIndex(Part.Eyes)).sprite = newIdentity.eyes.sprite;


        //Non Neutral Sprite (Gender Depends on Face - Right, Left, Front, Back)
        cs.SpriteLayers[0].Get(bodyPartIndex(Part.Head)).sprite = GetBaseFeature(Part.Head, newIdentity.facing).sprite;
        cs.SpriteLayers[0].Get(bodyPartIndex(Part.Hands)).sprite = GetBaseFeature(Part.Hands, newIdentity.facing).sprite;

        
        if(squattyBody){
            cs.SpriteLayers[0].Get(bodyPartIndex(Part.Body)).sprite = this.GetSittingBody(newIdentity.facing);

        }else{
            cs.SpriteLayers[0].Get(bodyPartIndex(Part.Body)).sprite = GetBaseFeature(Part.Body, newIdentity.facing).sprite;
        }

        // Head, body and hands take the skin tint. The body is skipped while the torso is hidden.
        cs.SpriteLayers[0].Get(bodyPartIndex(Part.Head)).color = newIdentity.skinColor;
        if (!hiddenTorso)
        {
            cs.SpriteLayers[0].Get(bodyPartIndex(Part.Body)).color = newIdentity.skinColor;
        }

        cs.SpriteLayers[0].Get(bodyPartIndex(Part.Hands)).color = newIdentity.skinColor;

        cs.SpriteLayers[0].Get(bodyPartIndex(Part.Hair)).color = newIdentity.hairColor;

        // Seen from behind, the eyes and mouth are made transparent rather than removed, so
        // turning around again only has to restore white.
        if (newIdentity.facing == Facing.Back)
        {
            cs.SpriteLayers[0].Get(bodyPartIndex(Part.Mouth)).color = Color.clear;
            cs.SpriteLayers[0].Get(bodyPartIndex(Part.Eyes)).color = Color.clear;
        }
        else
        {
            cs.SpriteLayers[0].Get(bodyPartIndex(Part.Mouth)).color = Color.white;
            cs.SpriteLayers[0].Get(bodyPartIndex(Part.Eyes)).color = Color.white;
        }


        bool needFlipX = false;
        // There are no Left sprites, so Left reuses the Right sprites mirrored. Every facing
        // resets flipX, which undoes an earlier Left.
        if (newIdentity.facing == Facing.Left) { needFlipX = true; }

        // The hat layer is only touched when HasHat is set, since identity.hat stays null
        // otherwise.
        if(HasHat){
            cs.SpriteLayers[0].Get(bodyPartIndex(Part.Hat)).sprite = newIdentity.hat.sprite;
            cs.SpriteLayers[0].Get(bodyPartIndex(Part.Hat)).flipX = needFlipX;
        }
        cs.SpriteLayers[0].Get(bodyPartIndex(Part.Hair)).flipX = needFlipX;
        cs.SpriteLayers[0].Get(bodyPartIndex(Part.Top)).flipX = needFlipX;
        cs.SpriteLayers[0].Get(bodyPartIndex(Part.Bottom)).flipX = needFlipX;
        cs.SpriteLayers[0].Get(bodyPartIndex(Part.Mouth)).flipX = needFlipX;
        cs.SpriteLayers[0].Get(bodyPartIndex(Part.Eyes)).flipX = needFlipX;
        cs.SpriteLayers[0].Get(bodyPartIndex(Part.Head)).flipX = needFlipX;
        cs.SpriteLayers[0].Get(bodyPartIndex(Part.Body)).flipX = needFlipX;
        cs.SpriteLayers[0].Get(bodyPartIndex(Part.Hands)).flipX = needFlipX;

        SetAccessorySprite(ref newIdentity);

        // The identity is stored before ApplySprites, so later calls such as BendLegs and
        // ShowTorso read the facing and skin color that are now shown.
        identity = newIdentity;
        cs.ApplySprites();
    }
    private void SetAccessorySprite(ref Identity newIdentity)
    {
        // All three accessory slots are cleared and given the accessory sprite first. A null
        // Accessory or a facing change then leaves no stale accessory visible.
        cs.SpriteLayers[0].Get(bodyPartIndex(Part.AccessoryAboveAll)).color = Color.clear;
        cs.SpriteLayers[0].Get(bodyPartIndex(Part.AccessoryAboveBody)).color = Color.clear;
        cs.SpriteLayers[0].Get(bodyPartIndex(Part.AccessoryBehindBody)).color = Color.clear;

        cs.SpriteLayers[0].Get(bodyPartIndex(Part.AccessoryAboveAll)).sprite = Accessory;
        cs.SpriteLayers[0].Get(bodyPartIndex(Part.AccessoryAboveBody)).sprite = Accessory;
        cs.SpriteLayers[0].Get(bodyPartIndex(Part.AccessoryBehindBody)).sprite = Accessory;

        
        if(Accessory == null){
            return;
        }

        if (newIdentity.facing == Facing.Left || newIdentity.facing == Facing.Right)
        {
            cs.SpriteLayers[0].Get(bodyPartIndex(Part.AccessoryAboveBody)).sprite = Accessory;
            cs.SpriteLayers[0].Get(bodyPartIndex(Part.AccessoryAboveBody)).offset = new Vector2(0f, -0.22f);

            cs.SpriteLayers[0].Get(bodyPartIndex(Part.AccessoryAboveBody)).color = Color.white;

            // This uses the unseeded global generator, so the tilt, an int from -3 to 7, changes
            // on every apply and is not part of the saved look.
            cs.SpriteLayers[0].Get(bodyPartIndex(Part.AccessoryAboveBody)).rotation = UnityEngine.Random.Range(-3,8);
        }
        else if (newIdentity.facing == Facing.Front)
        {
            // Facing front, the accessory is drawn in the behind-body slot, shifted to one side
            // and mirrored.
            cs.SpriteLayers[0].Get(bodyPartIndex(Part.AccessoryBehindBody)).sprite = Accessory;
            cs.SpriteLayers[0].Get(bodyPartIndex(Part.AccessoryBehindBody)).offset = new Vector2(0.28f, -0.13f);

            cs.SpriteLayers[0].Get(bodyPartIndex(Part.AccessoryBehindBody)).color = Color.white;
            cs.SpriteLayers[0].Get(bodyPartIndex(Part.AccessoryBehindBody)).flipX = true;

        }
        else
        {
            // Back and None use the behind-body slot with a slightly different offset and leave
            // flipX as it was.
            cs.SpriteLayers[0].Get(bodyPartIndex(Part.AccessoryBehindBody)).sprite = Accessory;
            cs.SpriteLayers[0].Get(bodyPartIndex(Part.AccessoryBehindBody)).offset = new Vector2(0.30f, -0.12f);

            cs.SpriteLayers[0].Get(bodyPartIndex(Part.AccessoryBehindBody)).color = Color.white;


        }

    }

    private FeatureSet GetBaseFeature(Part bodypart, Facing partFacing)
    {
        // Back and None share the Front base sprites, and Left shares Right. The first indexed
        // match is cached forever, and the list indexing throws if the index has no such part and
        // facing.
        if (partFacing == Facing.Back || partFacing == Facing.Front || partFacing == Facing.None)
        {
            if (!baseFeatures_Front.ContainsKey(bodypart))
            {
                baseFeatures_Front.Add(bodypart, index.Where(e => e.part == bodypart && e.facing == Facing.Front).ToList()[0]);
            }
            return baseFeatures_Front[bodypart];
        }
        else
        {
            if (!baseFeatures_Right.ContainsKey(bodypart))
            {
                baseFeatures_Right.Add(bodypart, index.Where(e => e.part == bodypart && e.facing == Facing.Right).ToList()[0]);
            }
            return baseFeatures_Right[bodypart];
        }
    }
    public void SetFacing(Facing newFacing)
    {

        // Does nothing until an identity has been generated.
        if (this.identity != null)
        {
            ApplyIdentity(this.getIdentityForFacing(newFacing));
        }

    }

    Identity getIdentityForFacing(Facing newFacing)
    {
        // The search uses Right for Left, but the cache key below is the requested facing, so Left
        // and Right get separate entries with the same sprites.
        searchFacing = newFacing;
        //we have only right & front, whatis left?
        if (newFacing == Facing.Left) { searchFacing = Facing.Right; }

        //aready has
        if (this._our_identities_by_facing.ContainsKey(newFacing))
        {
            return _our_identities_by_facing[newFacing];
        }

        //NEW
        next_identity = new Identity();

        // Gender and both colors carry over unchanged, so every facing looks like the same person.
        next_identity.gender = identity.gender;//not changed

        //skin
        next_identity.skinColor = identity.skinColor;
        //hair
        next_identity.hairColor = identity.hairColor;
        
        //seek those parts with searchfacing
        if(HasHat){
            // Each part is looked up from the front identity's part by sequence, and keeps the
            // front sprite when no variant exists for this facing.
            next_identity.hat = identity.hat.GetFacingInSequence(index, searchFacing);
        }
        next_identity.top = identity.top.GetFacingInSequence(index, searchFacing);
        next_identity.bottom = identity.bottom.GetFacingInSequence(index, searchFacing);
        next_identity.hair = identity.hair.GetFacingInSequence(index, searchFacing);
        next_identity.eyes = identity.eyes.GetFacingInSequence(index, searchFacing);
        next_identity.mouth = identity.mouth.GetFacingInSequence(index, searchFacing);

        //set new facing
        next_identity.facing = newFacing;

        //ADD
        this._our_identities_by_facing.Add(newFacing, next_identity);

        return _our_identities_by_facing[newFacing];
    }

    private Color GetSkinColor()
    {
        // Range(0, 4) yields 0–3, so this branch runs for one value in four.
        if (UnityEngine.Random.Range(0, 4) == 1)
        {
            return GetRealisticAfricanSkinTone();
        }
        else
        {
            return GetRealisticCaucasianSkinTone();
        }
    }
    private Color GetHairColor()
    {
        // Requires InitHairColors to have run. Otherwise Range(0, 0) returns 0 and indexing the
        // empty list throws.
        return hair_colors[UnityEngine.Random.Range(0, hair_colors.Count)];
    }
    private Color GetRealisticCaucasianSkinTone()
    {
        // One random factor moves all three channels along a line. For example, l = 0 gives about
        // (0.88, 0.76, 0.70), and l = -2.5 gives r = 200.3/255, about 0.79.
        float l = UnityEngine.Random.Range(-2.5f, 2f);
        float r = (224.3f + 9.6f * l);
        float g = (193.1f + 17.0f * l);
        float b = (177.6f + 21.0f * l);
        return new Color(r / 255, g / 255, b / 255, 1f);
    }
	private Color GetRealisticAfricanSkinTone()
    {
        // Same linear form as above, with a wider random range for l and its own channel
        // coefficients.
        float l = UnityEngine.Random.Range(-3.5f, 3f);
        float r = (168.8f + 38.5f * l);
        float g = (122.5f + 32.1f * l);
        float b = (96.7f + 26.3f * l);
        return new Color(r / 255, g / 255, b / 255, 1f);
    }

    private void InitHairColors()
    {
        // The static palette is filled once, on the first spawn, and shared by all instances. It
        // holds 24 entries.
        if (hair_colors.Count > 0)
        {
            return;
        }

        hair_colors.Add(new Color(0.03529412f, 0.03137255f, 0.023529412f));
        hair_colors.Add(new Color(0.17254902f, 0.13333334f, 0.16862746f));
        hair_colors.Add(new Color(0.44313726f, 0.3882353f, 0.3529412f));
        hair_colors.Add(new Color(0.7176471f, 0.6509804f, 0.61960787f));
        hair_colors.Add(new Color(0.8392157f, 0.76862746f, 0.7607843f));
        hair_colors.Add(new Color(0.7921569f, 0.7490196f, 0.69411767f));
        hair_colors.Add(new Color(0.8627451f, 0.8156863f, 0.7294118f));
        hair_colors.Add(new Color(1f, 0.9607843f, 0.88235295f));
        hair_colors.Add(new Color(0.9019608f, 0.80784315f, 0.65882355f));
        hair_colors.Add(new Color(0.8980392f, 0.78431374f, 0.65882355f));
        hair_colors.Add(new Color(0.87058824f, 0.7372549f, 0.6f));
        hair_colors.Add(new Color(0.72156864f, 0.5921569f, 0.47058824f));
        hair_colors.Add(new Color(0.64705884f, 0.41960785f, 0.27450982f));
        hair_colors.Add(new Color(0.70980394f, 0.32156864f, 0.22352941f));
        hair_colors.Add(new Color(0.5529412f, 0.2901961f, 0.2627451f));
        hair_colors.Add(new Color(0.5686275f, 0.33333334f, 0.23921569f));
        hair_colors.Add(new Color(0.3254902f, 0.23921569f, 0.19607843f));
        hair_colors.Add(new Color(0.23137255f, 0.1882353f, 0.14117648f));
        hair_colors.Add(new Color(0.33333334f, 0.28235295f, 0.21960784f));
        hair_colors.Add(new Color(0.30588236f, 0.2627451f, 0.24705882f));
        hair_colors.Add(new Color(0.3137255f, 0.26666668f, 0.26666668f));
        hair_colors.Add(new Color(0.41568628f, 0.30588236f, 0.25882354f));
        hair_colors.Add(new Color(0.654902f, 0.52156866f, 0.41568628f));
        hair_colors.Add(new Color(0.5921569f, 0.4745098f, 0.38039216f));
    }

}
