// The engine's part for the sword's forms: the evolution set (Resources "Forge/SwordEvolution") with blank placeholder
// models, and the two preview scenes (evolution-preview, runeblade-preview) the standalone preview programs ran in.
using System.Linq;
using ForgeTax.Funerary;
using ForgeTax.Seafood;
using ForgeTax.Standalone;
using ForgeTax.WorldTree;
using UnityEngine;

namespace ForgeTax.Host
{
    public static partial class Scenes
    {
        // Families as EvolutionPreview.Families lists them: 0 start, 1 citadel, 2 holy, 3 saw, 4 dragon fang, 5 rune,
        // 6 split, 7 world tree, 8 seafood, 9 funerary.
        const int Rune = 5, Tree = 7, Sea = 8, Funeral = 9;
        /// <summary>
        /// One glow colour per family, indexed by the family number 0 to 9 as listed above; Model
        /// reads energy[e.family], so catalogue families must stay within that range.
        /// </summary>
        static readonly Color[] energy =
        {
            new(1f, .78f, .5f), new(1f, .62f, .25f), new(1f, .9f, .55f), new(1f, .35f, .12f), new(.45f, 1f, .35f),
            new(.15f, .7f, 1f), new(.75f, .4f, 1f), new(.5f, 1f, .45f), new(.17f, .9f, 1f), new(.8f, .75f, 1f),
        };
        /// <summary>
        /// Cached for the whole run, across scene loads, together with the templates it points to.
        /// </summary>
        static ForgeSwordEvolutionSet evolutionSet;

        /// <summary>The evolution set at Resources "Forge/SwordEvolution": the catalogue (plain data from
        /// Resources "Forge/Evolution/Catalogue", a placeholder model per entry), the world-tree, seafood and funerary
        /// lines (one model per grade band, 0..10) and the authored contacts (by id - 1). Built once per run.</summary>
        public static void RegisterEvolutionSet()
        {
            // Reuses the set only while it exists and every catalogue entry still has a living
            // template; if any template has been destroyed, the whole set is built again.
            if (evolutionSet && evolutionSet.catalogue.entries.All(e => e.prefab)) return;
            var catalogue = Resources.Load<EvolutionCatalogue>("Forge/Evolution/Catalogue");
            catalogue.name = "Sword evolution catalogue";
            // Every entry gets a freshly built template, replacing whatever prefab the loaded
            // catalogue held.
            foreach (var e in catalogue.entries) e.prefab = Model(e);
            // Lists a family's templates in rising grade order, so index 0 is that family's lowest
            // grade, not necessarily grade 0.
            GameObject[] line(int family) => catalogue.entries.Where(e => e.family == family).OrderBy(e => e.grade).Select(e => e.prefab).ToArray();
            var set = ScriptableObject.CreateInstance<ForgeSwordEvolutionSet>();
            set.name = "SwordEvolution"; set.catalogue = catalogue;
            set.worldTreePrefabs = line(Tree); set.seafoodPrefabs = line(Sea); set.funeraryPrefabs = line(Funeral);
            // One contact per id from 1 to the highest id among families below the world tree,
            // stored at index id - 1. An id with no catalogue entry gets Vector3.up: with ids 1 to
            // 3 and 5, the array has 5 slots and slot 3 holds Vector3.up. The id lookup searches
            // all families. If no entry lies below the world tree, Max throws on the empty
            // sequence.
            set.contacts = Enumerable.Range(1, catalogue.entries.Where(e => e.family < Tree).Max(e => e.id))
                .Select(id => catalogue.entries.FirstOrDefault(e => e.id == id) is { } e ? Contact(e.grade) : Vector3.up).ToArray();
            // Shaders already loadable under their path are left as they are; only missing ones
            // are registered.
            Resources.Register("Forge/SwordEvolution", set);
            // The shaders of the fever rainbow and of the change between forms (placeholders: names only).
            foreach (var (path, shader) in new[] { ("Forge/FeverRainbow", "ForgeTax/FeverRainbow"), ("Forge/SwordMetamorphosis", "ForgeTax/SwordMetamorphosis") })
                if (!Resources.Load<Shader>(path)) Resources.Register(path, Shader.Find(shader));
            // The cache is set only after everything above succeeded.
            evolutionSet = set;
        }

        /// <summary>Scene "evolution-preview": every catalogued form on a turntable, framed by the preview camera.</summary>
        static void EvolutionPreview()
        {
            // The preview object is built inactive and switched on only once catalogue, turntable,
            // camera and font are assigned, so its component wakes with every field filled.
            RegisterEvolutionSet();
            var camera = PreviewStage(out var turntable);
            var go = new GameObject("Evolution preview"); go.SetActive(false);
            var preview = go.AddComponent<EvolutionPreview>();
            preview.catalogue = evolutionSet.catalogue; preview.turntable = turntable; preview.previewCamera = camera;
            preview.font = new Font("Preview UI");
            go.SetActive(true);
        }

        /// <summary>Scene "runeblade-preview": the rune line's stages (+10 … +20) under one turntable.</summary>
        static void RunebladePreview()
        {
            RegisterEvolutionSet();
            var camera = PreviewStage(out var turntable);
            // Moves the camera from the stage's default (0, 1.4, -6) up and closer, to (0, 1.45,
            // -4.2).
            camera.transform.position = new Vector3(0, 1.45f, -4.2f);
            var go = new GameObject("Runeblade preview"); go.SetActive(false);
            var preview = go.AddComponent<RunebladePreview>();
            // Each rune template is cloned under the turntable, reset to the turntable's origin
            // and named by grade, for example "Stage +12"; clones come out active because the
            // templates themselves are active on the inactive shelf.
            preview.stages = evolutionSet.catalogue.entries.Where(e => e.family == Rune).OrderBy(e => e.grade).Select(e =>
            {
                var stage = Object.Instantiate(e.prefab, turntable); stage.name = "Stage +" + e.grade;
                stage.transform.localPosition = Vector3.zero; stage.transform.localRotation = Quaternion.identity;
                // Every rune template carries a RunebladeRig, added by Model for that family.
                return stage.GetComponent<RunebladeRig>();
            }).ToArray();
            preview.turntable = turntable; preview.previewCamera = camera; preview.font = new Font("Preview UI");
            go.SetActive(true);
        }

        static Camera PreviewStage(out Transform turntable)
        {
            // The MainCamera tag marks this as the scene's main camera; the key light is
            // directional, and the turntable is an empty transform at the origin, returned through
            // the out parameter.
            var view = new GameObject("Preview camera") { tag = "MainCamera" };
            var camera = view.AddComponent<Camera>(); camera.fieldOfView = 35; camera.backgroundColor = new Color(.04f, .045f, .06f);
            view.transform.position = new Vector3(0, 1.4f, -6);
            var sun = new GameObject("Key light").AddComponent<Light>(); sun.type = LightType.Directional; sun.intensity = 1.2f;
            sun.transform.rotation = Quaternion.Euler(40, -30, 0);
            turntable = new GameObject("Turntable").transform;
            return camera;
        }

        // ---- placeholder models -------------------------------------------------------------------------------
        // Every model: root (the family's components) / "Visual" / "Body" (solid meshes: grip, guard, blade and the
        // family's parts) plus effects under "Visual" (particles, lines). Height grows with the grade (blade top ~2.8).

        static Vector3 Contact(int grade) => new(0, .55f + (Top(grade) - .55f) * .45f, -.03f);
        /// <summary>
        /// Top puts the blade tip 0.03 higher per grade: grade 0 at 2.2 and grade 20 at 2.8.
        /// Contact sits 45% of the way from the guard top at 0.55 to the tip, slightly in front:
        /// grade 10 has Top 2.5 and contact height 0.55 + 1.95 * 0.45 = 1.4275.
        /// </summary>
        static float Top(int grade) => 2.2f + grade * .03f;

        static GameObject Model(EvolutionCatalogue.Entry e)
        {
            // Builds one template on the shelf: the shared grip, guard, blade, jewel, contact
            // marker and two particle systems, then the family's own rig and parts.
            var root = new GameObject($"Sword {e.id} / {e.displayName}");
            root.transform.SetParent(PrefabShelf(), false);
            var visual = At(root.transform, "Visual", Vector3.zero); var body = At(visual, "Body", Vector3.zero);
            // Blade width grows 0.004 per grade: grade 0 is 0.13 wide and grade 10 is 0.17.
            Color glow = energy[e.family]; float top = Top(e.grade), width = .13f + e.grade * .004f;
            // The world-tree family gets living wood, near non-metallic with its own shader; every
            // other family gets the same steel on the standard lit shader.
            var steel = Lit(e.family == Tree ? "Living wood" : "Steel", e.family == Tree ? new Color(.36f, .25f, .14f) : new Color(.62f, .65f, .68f),
                e.family == Tree ? .1f : .8f, Color.black, e.family == Tree ? "ForgeTax/WorldTree/LivingSurface" : "Universal Render Pipeline/Lit");
            // The gem's base is 40% of the glow and its emission 150%, so the emission keyword is
            // always switched on for it.
            var gem = Lit("Gem", glow * .4f, .2f, glow * 1.5f);
            Cube(body, "Grip", new Vector3(0, .28f, 0), new Vector3(.06f, .42f, .06f), Lit("Leather", new Color(.24f, .15f, .08f), 0, Color.black));
            Cube(body, "Guard", new Vector3(0, .52f, 0), new Vector3(.5f, .07f, .1f), steel);
            // The blade spans from the guard top at 0.55 to Top, so its centre sits halfway and
            // its height is Top - 0.55.
            var blade = Cube(body, "Blade", new Vector3(0, (.55f + top) / 2, 0), new Vector3(width, top - .55f, .035f), steel);
            var jewel = Cube(body, "Jewel", new Vector3(0, .52f, -.06f), Vector3.one * .06f, gem, PrimitiveType.Sphere);
            var contact = At(body, "Contact", Contact(e.grade));
            var ambient = Particles(visual, "Ambient", true); var burst = Particles(visual, "Awakening burst", false);

            if (e.family == Rune)
            {
                var rig = root.AddComponent<RunebladeRig>();
                rig.grade = e.grade; rig.displayName = e.displayName; rig.energyColor = glow;
                rig.rotors = new[] { Ring(body, "Rune ring 1", top * .55f, .24f, gem), Ring(body, "Rune ring 2", top * .75f, .18f, gem) };
                rig.rotorSpeeds = new[] { 90f, -70f };
                // Orbit radius grows 0.04 per grade above 10: 0.3 at +10, 0.46 at +14 and 0.7 at
                // +20.
                float orbit = .3f + (e.grade - 10) * .04f; // from +14 the stones orbit wider than the tribute window's opening
                // Three stones at angles 0, 2.1 and 4.2 radians, roughly a third of a turn apart,
                // all at 60% of the blade height.
                rig.satellites = Enumerable.Range(0, 3).Select(i => Cube(body, "Rune stone " + (i + 1), new Vector3(Mathf.Cos(i * 2.1f) * orbit, top * .6f, Mathf.Sin(i * 2.1f) * orbit), Vector3.one * .05f, gem).transform).ToArray();
                rig.abyssRenderer = Cube(body, "Abyss core", new Vector3(0, top * .5f, -.02f), new Vector3(width * .5f, (top - .55f) * .7f, .01f), Lit("Abyss", Color.black, 0, glow, "ForgeTax/RunebladeAbyss"));
                rig.emissiveRenderers = new[] { jewel };
                rig.ambientParticles = ambient; rig.awakeningParticles = burst;
                // Two energy arcs of 49 points each, drawn in the family's glow.
                rig.energyArcs = Lines(visual, "Energy arc", 2, 49, glow);
                var surge = At(visual, "Awakening surge", new Vector3(0, top * .5f, 0));
                Cube(surge, "Surge disc", Vector3.zero, new Vector3(1, 1, .02f), Lit("Surge", glow, 0, glow, "ForgeTax/RuneSurge"), PrimitiveType.Cylinder);
                rig.surgeRoot = surge;
                rig.idleClip = new AnimationClip { name = "Runeblade idle" }; rig.awakeningClip = new AnimationClip { name = "Runeblade awaken" };
                root.AddComponent<Animation>();
                // The rune mount gets only the contact position, not an anchor transform as Mount
                // gives the other families.
                var mount = root.AddComponent<RunebladeGameMount>(); mount.contactInModel = Contact(e.grade);
            }
            else if (e.family == Tree)
            {
                // The blade becomes the trunk: its scale is overwritten to 1.6 times the width
                // across and 1.4 times the width deep.
                blade.name = "Trunk"; blade.transform.localScale = new Vector3(width * 1.6f, top - .55f, width * 1.4f);
                var rig = root.AddComponent<WorldTreeRig>();
                rig.grade = e.grade; rig.displayName = e.displayName; rig.height = top;
                rig.crowns = new[] { Cube(body, "Crown", new Vector3(0, top - .1f, 0), new Vector3(.45f, .3f, .45f), Lit("Leaves", new Color(.2f, .5f, .15f), 0, glow * .3f, "ForgeTax/WorldTree/LivingSurface"), PrimitiveType.Sphere).transform };
                rig.petals = Enumerable.Range(0, 2).Select(i => Cube(body, "Petal " + (i + 1), new Vector3(i == 0 ? -.18f : .18f, top - .3f, 0), new Vector3(.12f, .02f, .08f), gem).transform).ToArray();
                var orbit = At(visual, "Orbit", new Vector3(0, top * .6f, 0));
                Cube(orbit, "Seed", new Vector3(.35f, 0, 0), Vector3.one * .04f, gem, PrimitiveType.Sphere);
                rig.orbits = new[] { orbit };
                // Only the trunk is listed as a living surface; the crown and petals are not.
                rig.surfaces = new Renderer[] { blade };
                rig.lifeStreams = Lines(visual, "Life stream", 2, 40, glow);
                // The grip is found by name under Body, where the shared code placed it.
                rig.grip = body.Find("Grip"); rig.contact = contact;
                rig.pollen = ambient; rig.leafBurst = burst;
            }
            else if (e.family == Funeral)
            {
                var rig = root.AddComponent<FuneraryRig>();
                rig.grade = e.grade; rig.displayName = e.displayName; rig.visual = visual.gameObject;
                // For this family the Animation component sits on Visual rather than the root, and
                // the sway clip is four seconds long.
                visual.gameObject.AddComponent<Animation>();
                rig.clip = new AnimationClip { name = "Funerary sway", length = 4 };
                // The effects are the jewel and the only line of a single soul thread.
                rig.effects = new Renderer[] { jewel, Lines(visual, "Soul thread", 1, 24, glow)[0] };
                var lamp = new GameObject("Spirit lamp").AddComponent<Light>(); lamp.transform.SetParent(visual, false);
                lamp.transform.localPosition = new Vector3(0, top * .6f, -.3f); lamp.color = glow; lamp.intensity = .8f; lamp.range = 2;
                rig.lights = new[] { lamp };
                Mount(root, contact, e.grade);
            }
            else
            {
                // Every family not handled above (0 to 4, 6 and 8) shares this rig; bladeWidth
                // holds half the blade width, the distance from centre to edge.
                var rig = root.AddComponent<EvolutionRig>();
                rig.id = e.id; rig.grade = e.grade; rig.family = e.family; rig.displayName = e.displayName; rig.energyColor = glow;
                rig.bladeTop = top; rig.bladeWidth = width / 2;
                rig.emissive = new[] { jewel }; rig.ambient = ambient; rig.burst = burst;
                rig.auraLines = Lines(visual, "Aura", 2, 25, glow);
                // Families 0 and 2 have no case, so they keep only the shared parts.
                switch (e.family)
                {
                    case 1: // citadel: rampart pistons, hanging pendant, floating rocks
                        // Pistons sit 0.04 outside each blade edge at 45% of the blade height.
                        rig.pistons = new[] { -1, 1 }.Select(s => Cube(body, s < 0 ? "Piston L" : "Piston R", new Vector3(s * (width / 2 + .04f), top * .45f, 0), new Vector3(.06f, .3f, .06f), steel).transform).ToArray();
                        var citadel = root.AddComponent<CitadelPresentation>();
                        citadel.rig = rig;
                        citadel.surfaces = new Renderer[] { Cube(body, "Rampart", new Vector3(0, .75f, 0), new Vector3(width * 1.8f, .3f, .12f), Lit("Rampart", new Color(.5f, .47f, .42f), .3f, glow * .3f, "ForgeTax/CitadelSurface")) };
                        citadel.pendants = new[] { Cube(body, "Pendant", new Vector3(0, .35f, -.05f), new Vector3(.04f, .18f, .02f), gem).transform };
                        citadel.rocks = new[] { -1, 1 }.Select(s => Cube(body, s < 0 ? "Rock L" : "Rock R", new Vector3(s * .35f, top * .7f, 0), Vector3.one * .08f, steel).transform).ToArray();
                        break;
                    case 3: // saw: rotor and running teeth
                        rig.rotors = new[] { Ring(body, "Saw rotor", top * .5f, .16f, steel) }; rig.rotorSpeeds = new[] { 240f };
                        // Eight teeth alternate sides and climb from 0.65 in steps of (Top - 0.65)
                        // / 8; with Top 2.5 the step is 0.23125 and the last tooth sits at 2.269,
                        // one step below the tip.
                        rig.chains = Enumerable.Range(0, 8).Select(i => Cube(body, "Tooth " + (i + 1), new Vector3((i % 2 == 0 ? -1 : 1) * (width / 2 + .02f), .65f + i * (top - .65f) / 8, 0), new Vector3(.04f, .04f, .02f), steel).transform).ToArray();
                        // These bounds match the tooth layout above: the first tooth is at 0.65
                        // and the steps end at the tip.
                        rig.chainBottom = .65f; rig.chainTop = top;
                        break;
                    case 4: // dragon fang: three fangs along the blade
                        // Three fangs alternate sides from height 0.9 in steps of (Top - 1) / 3.
                        rig.blades = Enumerable.Range(0, 3).Select(i => Cube(body, "Fang " + (i + 1), new Vector3((i % 2 == 0 ? -1 : 1) * (width / 2 + .03f), .9f + i * (top - 1) / 3, 0), new Vector3(.05f, .22f, .03f), steel).transform).ToArray();
                        break;
                    case 6: // split: the blade opens in two jaws
                        rig.pressJaws = new[] { -1, 1 }.Select(s => Cube(body, s < 0 ? "Jaw L" : "Jaw R", new Vector3(s * width * .4f, top * .6f, 0), new Vector3(width * .35f, top * .6f, .03f), steel).transform).ToArray();
                        break;
                    case Sea: // seafood: kelp tassels, a drifting shard, sea currents, an abyss light
                        var sea = root.AddComponent<SeafoodPresentation>();
                        sea.rig = rig;
                        sea.surfaces = new Renderer[] { Cube(body, "Shell", new Vector3(0, .7f, 0), new Vector3(width * 2, .16f, .1f), Lit("Shell", new Color(.85f, .5f, .4f), .1f, glow * .2f, "ForgeTax/SeafoodSurface")) };
                        sea.tassels = new[] { -1, 1 }.Select(s => Cube(body, s < 0 ? "Kelp L" : "Kelp R", new Vector3(s * .12f, .3f, 0), new Vector3(.03f, .3f, .01f), Lit("Kelp", new Color(.1f, .35f, .15f), 0, Color.black)).transform).ToArray();
                        sea.fragments = new[] { Cube(body, "Drifting shard", new Vector3(.3f, top * .7f, 0), Vector3.one * .06f, gem).transform };
                        sea.currents = Lines(visual, "Sea current", 2, 32, glow);
                        var abyss = new GameObject("Abyss light").AddComponent<Light>(); abyss.transform.SetParent(visual, false);
                        abyss.transform.localPosition = new Vector3(0, top * .5f, -.3f); abyss.color = glow; abyss.range = 2;
                        sea.abyssLight = abyss;
                        break;
                }
                // Every rig of this branch, like the funerary one, gets a mount with both the
                // contact position and the contact marker.
                Mount(root, contact, e.grade);
            }
            return root;
        }

        static void Mount(GameObject root, Transform contact, int grade)
        {
            // Both values come from the same grade, so the anchor marker and contactInModel
            // describe the same point.
            var mount = root.AddComponent<EvolutionGameMount>(); mount.contactInModel = Contact(grade); mount.contactAnchor = contact;
        }

        /// <summary>Inactive root "Prefabs" (kept across scene loads) that holds the templates: a template stays active
        /// itself, so its clones come out active, but nothing under the inactive root wakes or is found as live.</summary>
        static Transform shelf;
        /// <summary>
        /// Created on first use and reused; if the shelf has been destroyed, the check fails and a
        /// new one is built. It is hidden, kept out of saving and survives scene loads.
        /// </summary>
        static Transform PrefabShelf()
        {
            if (shelf) return shelf;
            var go = new GameObject("Prefabs") { hideFlags = HideFlags.HideAndDontSave }; go.SetActive(false); Object.DontDestroyOnLoad(go);
            return shelf = go.transform;
        }

        static MeshRenderer Cube(Transform parent, string name, Vector3 position, Vector3 size, Material material, PrimitiveType type = PrimitiveType.Cube)
        {
            // The collider is destroyed at once, so sword templates and their clones carry no
            // physics shape.
            var go = GameObject.CreatePrimitive(type); go.name = name;
            Object.DestroyImmediate(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false); go.transform.localPosition = position; go.transform.localScale = size;
            var r = go.GetComponent<MeshRenderer>(); r.sharedMaterial = material; return r;
        }

        static Transform Ring(Transform parent, string name, float height, float radius, Material material) =>
            Cube(parent, name, new Vector3(0, height, -.03f), new Vector3(radius * 2, radius * 2, .015f), material, PrimitiveType.Cylinder).transform;

        static Material Lit(string name, Color color, float metallic, Color emission, string shader = "Universal Render Pipeline/Lit")
        {
            // Smoothness is fixed at 0.55, and the emission keyword is switched on only when some
            // emission channel is above zero, so black emission leaves it off.
            var m = new Material(Shader.Find(shader)) { name = name };
            m.SetColor("_BaseColor", color); m.SetFloat("_Metallic", metallic); m.SetFloat("_Smoothness", .55f); m.SetColor("_EmissionColor", emission);
            if (emission.maxColorComponent > 0) m.EnableKeyword("_EMISSION");
            return m;
        }

        static ParticleSystem Particles(Transform parent, string name, bool playing)
        {
            var p = new GameObject(name).AddComponent<ParticleSystem>(); p.transform.SetParent(parent, false);
            var main = p.main; main.playOnAwake = playing;
            // Systems that are not meant to play are stopped and cleared at once, so nothing shows
            // until they are started.
            if (!playing) p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            return p;
        }

        static LineRenderer[] Lines(Transform parent, string name, int count, int points, Color color) => Enumerable.Range(0, count).Select(i =>
        {
            // Each line is named with a 1-based number, drawn in local space, 0.01 wide, one
            // colour end to end, with its own unlit particle material; only the point count is set
            // here.
            var line = new GameObject($"{name} {i + 1}").AddComponent<LineRenderer>(); line.transform.SetParent(parent, false);
            line.useWorldSpace = false; line.positionCount = points; line.widthMultiplier = .01f; line.startColor = line.endColor = color;
            line.sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Particles/Unlit")) { name = name };
            return line;
        }).ToArray();
    }
}
