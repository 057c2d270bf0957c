/*
 * Poses a blade rig procedurally from two timers: a clock that advances only while animation is
 * on, and an awakening age that Awaken resets to zero. EnsureReady caches rest transforms, base
 * emission colors and surge renderers once. Pose then rebuilds the rotors, satellites, emission,
 * surge shell and energy arcs from those timers, so no state builds up between frames. An age of
 * 99 means idle, and ResetPresentation and OnEnable return to it. Sample poses the rig at any
 * chosen time without touching the timers. Workbench mode flattens the rig onto a horizontal plane
 * at workbenchHeight.
 */
using System;
using UnityEngine;

namespace ForgeTax.Standalone
{
    public sealed class RunebladeRig : MonoBehaviour
    {
        public int grade;
        public string displayName;
        public Transform[] rotors = Array.Empty<Transform>();
        public float[] rotorSpeeds = Array.Empty<float>();
        public Transform[] satellites = Array.Empty<Transform>();
        public Renderer abyssRenderer;
        public ParticleSystem ambientParticles, awakeningParticles;
        public Renderer[] emissiveRenderers = Array.Empty<Renderer>();
        public Color energyColor=new Color(.15f,.7f,1f);
        public float energyStrength=2f;
        public AnimationClip idleClip, awakeningClip;
        public LineRenderer[] energyArcs = Array.Empty<LineRenderer>();
        /// <summary>
        /// awakenAge starts at 99, so no surge shows until Awaken sets it to zero.
        /// </summary>
        float awakenAge=99f,clock;
        MaterialPropertyBlock properties,abyssProperties;
        Quaternion[] restRotations;
        Vector3[] rotorRestPositions;
        Vector3[] restPositions;
        Color[] baseGlow;
        Animation legacyAnimation;
        bool ready;
        public bool animationEnabled=true,fxEnabled=true;
        public int AwakeningCount{get;private set;}
        public float LastAwakenAge => awakenAge;
        void Awake()=>EnsureReady();
        void OnEnable(){EnsureReady();ResetPresentation();}
        /// <summary>
        /// Runs once per instance, guarded by ready. Every entry point calls it so the caches exist
        /// before Pose reads them. Pose indexes rotorSpeeds by rotor index, so rotorSpeeds needs at
        /// least as many entries as rotors.
        /// </summary>
        void EnsureReady()
        {
            if(ready)return;
            properties=new MaterialPropertyBlock();abyssProperties=new MaterialPropertyBlock();
            restRotations=new Quaternion[rotors.Length];rotorRestPositions=new Vector3[rotors.Length];
            for(int i=0;i<rotors.Length;i++) if(rotors[i]) rotorRestPositions[i]=rotors[i].localPosition;
            for (int i = 0; i < rotors.Length; i++) if (rotors[i]) restRotations[i] = rotors[i].localRotation;
            restPositions=new Vector3[satellites.Length];
            for (int i = 0; i < satellites.Length; i++) if (satellites[i]) restPositions[i] = satellites[i].localPosition;
            baseGlow=new Color[emissiveRenderers.Length];
            // Caches the authored emission color from the shared material, which Pose later scales
            // by its emission factor; an empty slot falls back to energyColor.
            for (int i = 0; i < baseGlow.Length; i++) baseGlow[i] = emissiveRenderers[i] ? emissiveRenderers[i].sharedMaterial.GetColor("_EmissionColor") : energyColor;
            // Passing true includes inactive renderers, which matters because surgeRoot is kept
            // deactivated while idle.
            surgeRenderers = surgeRoot ? surgeRoot.GetComponentsInChildren<Renderer>(true) : Array.Empty<Renderer>();
            surgeProperties = new MaterialPropertyBlock();
            if (surgeRoot) { surgeRestPosition = surgeRoot.localPosition; surgeRestRotation = surgeRoot.localRotation; }
            ready=true;
            legacyAnimation = GetComponent<Animation>();
            // The clips are registered as "Idle" and "Awaken", and the other methods look them up
            // by those exact names.
            if (legacyAnimation) { if (idleClip) legacyAnimation.AddClip(idleClip,"Idle"); if (awakeningClip) legacyAnimation.AddClip(awakeningClip,"Awaken"); }
        }
        /// <summary>
        /// The awakening age advances even while animation is off, so a running surge still fades;
        /// only the clock freezes.
        /// </summary>
        void Update(){if(animationEnabled)clock+=Time.deltaTime;awakenAge+=Time.deltaTime;Pose(clock,awakenAge);}
        public void Awaken()
        {
            EnsureReady();
            awakenAge=0f;AwakeningCount++;
            // Stopping and clearing before Play restarts the burst from empty, even if an earlier
            // burst is still playing.
            if(fxEnabled&&awakeningParticles){awakeningParticles.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);awakeningParticles.Play();}
            if (Application.isPlaying && legacyAnimation && animationEnabled && legacyAnimation["Awaken"]) legacyAnimation.Blend("Awaken", 1f, .04f);
        }
        /// <summary>
        /// Turning effects off also clears any awakening burst; turning them on restarts only the
        /// ambient particles.
        /// </summary>
        public void SetEffects(bool value){fxEnabled=value;if(ambientParticles){if(value)ambientParticles.Play();else ambientParticles.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);} if(!value&&awakeningParticles)awakeningParticles.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);}
        public void SetAnimation(bool value){animationEnabled=value;if (Application.isPlaying && legacyAnimation) { if (value && legacyAnimation["Idle"]) legacyAnimation.Play("Idle"); else legacyAnimation.Stop(); } }
        /// <summary>
        /// Ends with Pose(0,99) so the idle pose appears at once instead of on the next Update.
        /// </summary>
        public void ResetPresentation()
        {EnsureReady();clock=0;awakenAge=99;if(awakeningParticles)awakeningParticles.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);if(surgeRoot)surgeRoot.gameObject.SetActive(false);if (Application.isPlaying && legacyAnimation && animationEnabled && legacyAnimation["Idle"]) legacyAnimation.Play("Idle");Pose(0,99);}
        public void Sample(float seconds, float burstAge = 99f){EnsureReady();Pose(seconds,burstAge);}
        void Pose(float t,float age)
        {
            // The surge rises along a quarter sine to 1 over 0.16 s, then decays at rate 3.8. For
            // example, age 0.08 gives about 0.71, 0.16 gives 1, and 0.66 gives exp(-1.9), about
            // 0.15. It is forced to 0 from 1.25 s, where the curve would otherwise still be about
            // 0.016.
            float surge = age<1.25f ? Mathf.Sin(Mathf.Clamp01(age/.16f)*Mathf.PI*.5f)*Mathf.Exp(-Mathf.Max(0,age-.16f)*3.8f) : 0;
            if(abyssRenderer){abyssProperties.SetFloat("_AbyssTime",t);abyssProperties.SetFloat("_Gain",fxEnabled?1f+surge*.35f:.55f);abyssRenderer.SetPropertyBlock(abyssProperties);}
            // Each rotor's position is restored first because workbench mode overwrites it.
            // Rotation is a slow wobble, then the rest rotation, then a spin of t·speed degrees
            // about local forward, plus ±35° of surge that alternates by index.
            for(int i=0;i<rotors.Length;i++) if(rotors[i]){rotors[i].localPosition=rotorRestPositions[i];rotors[i].localRotation=Quaternion.Euler(Mathf.Sin(t*.65f+i)*12,Mathf.Sin(t*.43f+i)*18,0)*restRotations[i]*Quaternion.AngleAxis(t*rotorSpeeds[i]+surge*(i%2==0?35:-35),Vector3.forward);}
            for(int i=0;i<satellites.Length;i++) if(satellites[i])satellites[i].localPosition=restPositions[i]+Vector3.up*(Mathf.Sin(t*1.5f+i*1.7f)*.018f+surge*.04f);
            // Overrides the world rotation so rotors face up. Each rotor's height is pinned to
            // workbenchHeight plus 0.006 per index, which stacks them in thin layers.
            if (workbenchMode)
            {
                for (int i = 0; i < rotors.Length; i++) if (rotors[i]) { rotors[i].rotation = Quaternion.LookRotation(Vector3.up) * Quaternion.AngleAxis(t * rotorSpeeds[i], Vector3.forward); var p = rotors[i].position; p.y = workbenchHeight + .006f * i; rotors[i].position = p; }
                for (int i = 0; i < satellites.Length; i++) if (satellites[i]) { var p = satellites[i].position; p.y = workbenchHeight + Mathf.Sin(t * 1.5f + i) * .006f; satellites[i].position = p; }
            }
            // The pulse ranges from 0.8 to 1.0, and a full surge multiplies it by 3.6. For
            // example, strength 2 at pulse 0.9 and surge 1 gives 6.48. With effects off the value
            // is 0.
            float emission=fxEnabled?energyStrength*(.9f+.1f*Mathf.Sin(t*2.4f))*(1+surge*2.6f):0;
            for(int i=0;i<emissiveRenderers.Length;i++) if(emissiveRenderers[i]){properties.SetColor("_EmissionColor",baseGlow[i]*emission);emissiveRenderers[i].SetPropertyBlock(properties);}
            if (surgeRoot)
            {
                // The surge shell is visible only with effects on and during the first 1.25 s
                // after Awaken.
                surgeRoot.gameObject.SetActive(fxEnabled && age < 1.25f);
                surgeRoot.localPosition = surgeRestPosition;
                surgeRoot.localRotation = surgeRestRotation;
                // Scale grows linearly from 0.25 to 1.8125 at 1.25 s; the Min keeps it there
                // afterwards.
                float burst = .25f + Mathf.Min(age,1.25f)*1.25f;
                surgeRoot.localScale = Vector3.one * burst;
                if (workbenchMode)
                {
                    surgeRoot.rotation = Quaternion.LookRotation(Vector3.up);
                    // After turning the shell to face up, its depth is squashed to 6% to make a
                    // flat disc.
                    surgeRoot.localScale = new Vector3(burst,burst,burst*.06f);
                    var p = surgeRoot.position; p.y = workbenchHeight + .025f; surgeRoot.position = p;
                }
                surgeProperties.SetColor("_Tint", energyColor);
                surgeProperties.SetFloat("_Gain", surge * 2.5f);
                foreach (Renderer renderer in surgeRenderers) if (renderer) renderer.SetPropertyBlock(surgeProperties);
            }
            // Each arc is a 1.75-turn helix. Its radius is 0.22 plus 0.07 per arc index, and from
            // grade 16 it is wider by 0.09 and taller. Even and odd arcs spin in opposite
            // directions.
            for (int i = 0; i < energyArcs.Length; i++)
            {
                var line = energyArcs[i]; if (!line) continue;
                line.enabled = fxEnabled;
                if (!fxEnabled) continue;
                float radius = .22f + i * .07f + (grade >= 16 ? .09f : 0);
                for (int p = 0; p < arcPoints.Length; p++) {
                    // s runs from 0 to 1 across the points, so with 49 points each step is 1/48.
                    float s = (float)p / (arcPoints.Length - 1);
                    float angle = s * Mathf.PI * 3.5f + t * (i % 2 == 0 ? 1.7f : -1.5f) + i * 2f;
                    arcPoints[p] = new Vector3(Mathf.Cos(angle) * radius, .38f + s * (grade >= 16 ? 1.7f : 1.45f), Mathf.Sin(angle) * radius);
                }
                line.SetPositions(arcPoints);
                // For example, grade 10 gives a base width of 0.0042, which triples at full surge.
                line.widthMultiplier = (.003f + grade*.00012f) * (1 + surge * 2f);
            }
        }
        /// <summary>
        /// A single buffer is refilled for each arc before SetPositions; its length sets the arc
        /// resolution.
        /// </summary>
        readonly Vector3[] arcPoints = new Vector3[49];
        public Transform surgeRoot;
        Renderer[] surgeRenderers;
        MaterialPropertyBlock surgeProperties;
        Vector3 surgeRestPosition; Quaternion surgeRestRotation;
        /// <summary>
        /// Not serialized, so these must be set from code at runtime each session.
        /// </summary>
        [NonSerialized] public bool workbenchMode; [NonSerialized] public float workbenchHeight;
        /// <summary>
        /// Clears all particles and hides the surge shell; OnEnable re-poses the rig when it
        /// returns.
        /// </summary>
        void OnDisable(){if(ambientParticles)ambientParticles.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);if(awakeningParticles)awakeningParticles.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);if(surgeRoot)surgeRoot.gameObject.SetActive(false);}
    }
}
