/*
 * Drives a relic's in-world model from forge state. Start finds the forge room and the enclosing
 * item slot, records the moving part's rest pose, and subscribes to strike results. When the relic
 * sits in a non-shop slot, Start also builds a floating text counter. Each Update reads a stored
 * count that depends on relicId, then uses it and a decaying strike pulse to spin rotors, toggle
 * charge objects and scale the moving part. OnDestroy unsubscribes from the room event.
 */
using UnityEngine;
using Object = UnityEngine.Object;

public sealed class ForgeReactiveRelicVisual : MonoBehaviour
{
    public string relicId;
    public Transform[] rotors;
    public Transform[] charges;
    public Transform moving;
    GPT6ForgeRoom room;
    GPT6ItemSlot slot;
    Vector3 restScale;
    Vector3 restPosition;
    /// <summary>
    /// Starts at int.MinValue, which count never equals, so the first Update always writes the
    /// counter text.
    /// </summary>
    int shown = int.MinValue;
    float pulse;
    float phase;
    TextMesh counter;

    void Start()
    {
        room = Object.FindFirstObjectByType<GPT6ForgeRoom>();
        slot = GetComponentInParent<GPT6ItemSlot>();
        if (moving) { restScale = moving.localScale; restPosition = moving.localPosition; }
        if (room) room.StrikeResolved += OnStrike;
        // Every stored receipt carries its own number: never make the player
        // guess how many times a passive relic has fired.
        if (slot && !slot.shop && room)
        {
            var text = new GameObject("Stored effect"); text.transform.SetParent(transform, false);
            text.transform.localPosition = new Vector3(0f, 0.038f, -0.115f);
            counter = text.AddComponent<TextMesh>(); counter.font = room.anvilDisplay.worldFont; counter.fontSize = 64;
            counter.characterSize = 0.004f; counter.anchor = TextAnchor.MiddleCenter; counter.color = new Color(0.95f, 0.71f, 0.35f);
            text.GetComponent<MeshRenderer>().sharedMaterial = room.anvilDisplay.worldTextMaterial;
        }
    }
    void OnStrike(ForgeStrikeResult r)
    {
        // One matching proc is enough to set the pulse, so the loop returns on the first hit.
        if (r.procs != null) foreach (var p in r.procs) if (p.item == relicId) { pulse = 1f; return; }
    }
    void Update()
    {
        // A full pulse of 1 decays to 0 in about 0.43 s (1 / 2.3).
        pulse = Mathf.MoveTowards(pulse, 0f, Time.deltaTime * 2.3f);
        // True only for a relic in a non-shop slot with a room found; otherwise count stays 0 and
        // every charge stays visible.
        bool stored = slot && !slot.shop && room;
        var sword = room ? room.OnAnvil : null;
        int count = 0;
        if (stored)
        {
            if (relicId == "grudge") count = room.Campaign.grudgeTickets;
            else if (relicId == "rage") count = sword ? sword.effects.rageHolds : 0;
            else if (relicId == "bellows") count = sword && room.InFever ? sword.effects.bellowsHits : 0;
        }
        if (counter && shown != count)
        {
            shown = count;
            // Rage shows full pairs and progress to the next one: a count of 5 reads "+2  [1/2]".
            // A count of 0 shows no text.
            counter.text = relicId == "grudge" ? (count > 0 ? "+" + count : "")
                : relicId == "rage" ? (count > 0 ? "+" + (count / 2) + "  [" + (count % 2) + "/2]" : "") : "";
        }
        if (rotors != null) for (int i = 0; i < rotors.Length; i++)
            if (rotors[i]) rotors[i].Rotate(0, 0, (i % 2 == 0 ? -1 : 1) * (9f + pulse * 140f) * Time.deltaTime, Space.Self);
        // When stored, charge i shows only while i < count, so a count of 2 lights the first two
        // charges.
        if (charges != null) for (int i = 0; i < charges.Length; i++) if (charges[i]) charges[i].gameObject.SetActive(!stored || i < count);
        phase += Time.deltaTime * (2f + count * 1.2f + pulse * 12f);
        if (moving)
        {
            // Count growth is capped at 12, giving at most 1.156. The sine adds up to 0.1 halfway
            // through the pulse decay.
            if (relicId == "rage") moving.localScale = restScale * (1f + Mathf.Min(count, 12) * 0.013f + Mathf.Sin(pulse * Mathf.PI) * 0.1f);
            else if (relicId == "bellows") moving.localScale = new Vector3(restScale.x, restScale.y * (1f + (count > 0 ? 0.25f : 0.025f) * Mathf.Sin(phase)), restScale.z);
        }
    }
    void OnDestroy() { if (room) room.StrikeResolved -= OnStrike; }
}
