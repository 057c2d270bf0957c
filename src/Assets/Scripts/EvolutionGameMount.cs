/*
 * Replaces a sword's own visuals with an evolution model mounted under it. Start finds the parent
 * sword, this object's rig and the forge room, hides the sword's other renderers and visual
 * component, and snapshots the room's strike contact and work camera settings. While the sword is
 * on the anvil, each Update eases the model into an anvil pose and overrides the camera, restoring
 * the snapshots once it leaves; LateUpdate then moves the strike contact onto the model. Strikes
 * awaken the rig, and disabling puts everything back.
 */
using UnityEngine;
using System.Collections.Generic;

namespace ForgeTax.Standalone
{
        [DefaultExecutionOrder(100)]
    public sealed class EvolutionGameMount : MonoBehaviour
{
    public float modelScale = .5f;
    public Vector3 contactInModel = new Vector3(0, 1, -.1f);
    public Transform contactAnchor;
    public GPT6Sword Sword { get; private set; }
    public EvolutionRig Rig { get; private set; }
    public Vector3 ContactWorld => contactAnchor ? contactAnchor.position : transform.TransformPoint(contactInModel);
    private GPT6ForgeRoom room;
    private ForgeSwordVisual originalVisual;
    private Renderer[] renderers;
    private bool[] enabledBefore;
    private bool initialized, working, visualBefore;
    private Vector3 originalContact, eyeBefore; private float pitchBefore, fovBefore;
    private void Start()
    {
        Sword = GetComponentInParent<GPT6Sword>(); Rig = GetComponent<EvolutionRig>(); room = FindFirstObjectByType<GPT6ForgeRoom>();
        // If any of the three is missing, the component turns itself off before initialized is
        // set, so OnEnable and OnDisable then return without doing anything.
        if (!Sword || !Rig || !room) { enabled = false; return; }
        originalVisual = Sword.GetComponent<ForgeSwordVisual>(); if (originalVisual) { visualBefore = originalVisual.enabled; originalVisual.enabled = false; }
        var all = new List<Renderer>();
        // Renderers under this model are skipped, so only the sword's own meshes are hidden and
        // later restored.
        foreach (var renderer in Sword.GetComponentsInChildren<Renderer>(true)) if (!renderer.transform.IsChildOf(transform)) all.Add(renderer);
        renderers = all.ToArray(); enabledBefore = new bool[renderers.Length];
        for (int i = 0; i < renderers.Length; i++) { enabledBefore[i] = renderers[i].enabled; renderers[i].enabled = false; }
        // These snapshots are taken before the first Pose call, so RestoreWork returns the room to
        // its values from before mounting.
        originalContact = room.strikeContact.localPosition; eyeBefore = room.player.workEyeOffset; pitchBefore = room.player.workLookPitch; fovBefore = room.player.workFieldOfView;
        transform.localScale = Vector3.one * modelScale; Rig.contactSurface = contactAnchor; initialized = true;
        room.StrikeResolved += OnStrike;
        Pose(true);
    }
    private void Update() { if (initialized) Pose(false); }
    private void Pose(bool instant)
    {
        // The room's reference and the sword's place must both agree; either one alone does not
        // count.
        bool onAnvil = room.OnAnvil == Sword && Sword.place == GPT6Sword.Place.Anvil;
        bool carried = room.Held == Sword && Sword.place == GPT6Sword.Place.Held;
        if (onAnvil)
        {
            room.player.workEyeOffset = new Vector3(0, 0, .08f); room.player.workLookPitch = 19; room.player.workFieldOfView = 65;
        }
        else if (working) RestoreWork();
        working = onAnvil; Rig.workbenchMode = onAnvil;
        // Carried swords snap into pose. Otherwise the factor is frame-rate independent: at 60 fps
        // it is 1 - e^-0.27, about 0.23 of the remaining gap per frame.
        float amount = instant || carried ? 1 : 1 - Mathf.Exp(-16 * Time.deltaTime);
        transform.localPosition = Vector3.Lerp(transform.localPosition, onAnvil ? new Vector3(-.14f, -.08f, .035f) : Vector3.zero, amount);
        transform.localRotation = Quaternion.Slerp(transform.localRotation, onAnvil ? Quaternion.Euler(0, 145, 0) : Quaternion.identity, amount);
    }
    /// <summary>
    /// This runs after the Update-driven posing, so the contact follows the model's final position
    /// for the frame.
    /// </summary>
    private void LateUpdate() { if (initialized && working) room.strikeContact.position = ContactWorld; }
    private void RestoreWork()
    { room.strikeContact.localPosition = originalContact; room.player.workEyeOffset = eyeBefore; room.player.workLookPitch = pitchBefore; room.player.workFieldOfView = fovBefore; }
    /// <summary>
    /// The rig is awakened only while this sword sits on the anvil unbroken; the strike result
    /// itself is ignored.
    /// </summary>
    private void OnStrike(ForgeStrikeResult result) { if (room.OnAnvil == Sword && !Sword.broken) Rig.Awaken(); }
    private void OnEnable()
    {
        // The first OnEnable runs before Start, while initialized is still false, so Start does
        // the first subscribing. Later re-enables subscribe again and hide the sword visuals
        // again.
        if (!initialized) return; room.StrikeResolved += OnStrike; if (originalVisual) originalVisual.enabled = false;
        foreach (var renderer in renderers) if (renderer) renderer.enabled = false;
    }
    private void OnDisable()
    {
        if (!initialized) return; room.StrikeResolved -= OnStrike;
        if (working) RestoreWork();
        Rig.workbenchMode = false;
        if (originalVisual) originalVisual.enabled = visualBefore;
        for (int i = 0; i < renderers.Length; i++) if (renderers[i]) renderers[i].enabled = enabledBefore[i];
    }
    }
}
