/*
 * Shows one relic model on a shelf or shop spot, with a colour-coded emblem and caption. SetRelic
 * replaces the model only in play mode and only when the definition id changes: it loads a prefab
 * from Resources, tints it by element, and on shelves seats it by its bounds, then always
 * recolours the emblem and caption. Reveal runs the Appear coroutine, which lowers and shrinks the
 * model, waits, then pops it back. CancelReveal and SetRelic share the recorded rest pose so an
 * interrupted reveal never leaves the model displaced. Pulse starts a short timer that Update
 * turns into a fading glow on the selection strip.
 */
using UnityEngine;

/// <summary>
/// 유물 선반 슬롯. 유물을 얻으면 이 슬롯으로 올려진다.
/// </summary>
public sealed class GPT6ItemSlot : MonoBehaviour
{
    public int index;
    /// <summary>
    /// When true, the model sits at a fixed lowered offset in the socket and is not reseated by its
    /// bounds.
    /// </summary>
    public bool shop;
    public GameObject itemVisual;
    public TextMesh caption;
    public Renderer selectionStrip;
    public TextMesh emblem;
    /// <summary>
    /// Id of the definition whose model is currently instantiated, or null when empty; SetRelic
    /// compares against it so a repeated id keeps the existing model.
    /// </summary>
    string visualId;
    Coroutine reveal;
    Transform revealVisual;
    /// <summary>
    /// Pose captured before the animation starts, so CancelReveal can restore it even if the
    /// coroutine is stopped mid-way.
    /// </summary>
    Vector3 revealRest;
    Vector3 revealScale;
    /// <summary>
    /// Seconds of glow left; Pulse sets 0.45 and Update counts it down to zero.
    /// </summary>
    float procPulse;
    MaterialPropertyBlock pulseBlock;
    void Awake() => pulseBlock = new MaterialPropertyBlock();
    /// <summary>Brief metallic flare when this shop's once-per-run trigger resolves.</summary>
    public void Pulse() { procPulse = 0.45f; }
    void Update()
    {
        if (procPulse <= 0f) return;
        // Intensity is procPulse times 6, so the glow starts at 2.7 times the amber colour and
        // fades linearly; the frame that reaches zero writes black, and later frames return early.
        procPulse = Mathf.Max(0f, procPulse - Time.deltaTime);
        if (selectionStrip != null)
        {
            pulseBlock.SetColor("_EmissionColor", new Color(1f, 0.7f, 0.14f) * procPulse * 6f);
            selectionStrip.SetPropertyBlock(pulseBlock);
        }
    }
    public void Reveal(float delay)
    {
        if (itemVisual == null) return;
        // Cancelling first restores any half-animated pose, so the pose captured next is the true
        // rest and not a shrunken mid-reveal one.
        CancelReveal();
        revealVisual = itemVisual.transform;
        revealRest = revealVisual.localPosition;
        revealScale = revealVisual.localScale;
        reveal = StartCoroutine(Appear(itemVisual.transform, delay));
    }
    // A new preview can replace this object while it is still mid-reveal.
    // Restore from the transform recorded at delay 0, not the transient
    // animation start, so fast shop turnover cannot save an opaque model below
    // the future pivot or at the reveal's microscopic scale.
    void CancelReveal()
    {
        if (reveal != null) StopCoroutine(reveal);
        reveal = null;
        if (revealVisual != null)
        {
            revealVisual.localPosition = revealRest;
            revealVisual.localScale = revealScale;
        }
        revealVisual = null;
    }
    System.Collections.IEnumerator Appear(Transform visual, float delay)
    {
        Vector3 rest = visual.localPosition, scale = visual.localScale;
        // During the delay the model is hidden as 0.13 below rest and at 1% scale.
        visual.localPosition = rest - Vector3.up * 0.13f;
        visual.localScale = scale * 0.01f;
        yield return new WaitForSeconds(delay);
        for (float t = 0f; t < 0.6f; t += Time.deltaTime)
        {
            if (visual == null) yield break;
            float p = Mathf.Clamp01(t / 0.6f), d = p - 1f;
            // Overshooting scale curve: at p=0, d=-1 gives 0 (held at 0.01 by the Max); at p=0.5,
            // d=-0.5 gives 1 - 0.3 + 0.35 = 1.05; at p=1 it is exactly 1.
            float pop = 1f + 2.4f * d * d * d + 1.4f * d * d;
            // Ease-out rise: the offset is 0.13 times (1-p) cubed, so at p=0.5 the model is only
            // 0.01625 below rest.
            visual.localPosition = rest - Vector3.up * (0.13f * Mathf.Pow(1f - p, 3f));
            visual.localScale = scale * Mathf.Max(0.01f, pop);
            yield return null;
        }
        // The loop stops on time, usually short of p=1, so the final pose is snapped to rest here.
        if (visual != null) { visual.localPosition = rest; visual.localScale = scale; }
        reveal = null;
    }
    /// <summary>Null clears the shelf; a ForgeItemDefinition names the object on it.</summary>
    public void SetRelic(ForgeItemDefinition definition)
    {
        // Clearing an already empty slot or passing the same id skips all model work; outside play
        // mode only the emblem and caption below are refreshed.
        if (Application.isPlaying && visualId != (definition == null ? null : definition.id))
        {
            CancelReveal();
            // Deactivating first hides the old model at once, since Destroy only takes effect at
            // the end of the frame.
            if (itemVisual != null) { itemVisual.SetActive(false); Destroy(itemVisual); }
            itemVisual = null;
            visualId = definition == null ? null : definition.id;
            if (definition != null)
            {
                // The prefab name is the definition's visual if set, otherwise its id; a missing
                // prefab leaves the slot with no model.
                GameObject prefab = Resources.Load<GameObject>("Forge/Relics/" + (string.IsNullOrEmpty(definition.visual) ? definition.id : definition.visual));
                if (prefab != null)
                {
                    itemVisual = Instantiate(prefab, transform);
                    itemVisual.transform.localPosition = shop ? new Vector3(0f, -0.115f, 0.025f) : new Vector3(0f, 0.028f, 0f);
                    itemVisual.transform.localRotation = Quaternion.identity;
                    // Tinting applies only to definitions with an explicit visual whose element is
                    // not Iron; each renderer gets its own block with the element colour blended
                    // 35% towards grey.
                    if (!string.IsNullOrEmpty(definition.visual) && ForgeReworkRules.Element(definition.id) != ForgeElement.Iron)
                    {
                        Color elementTint = ForgeReworkRules.Tint(ForgeReworkRules.Element(definition.id));
                        foreach (Renderer renderer in itemVisual.GetComponentsInChildren<Renderer>())
                        {
                            MaterialPropertyBlock block = new MaterialPropertyBlock();
                            block.SetColor("_BaseColor", Color.Lerp(elementTint, Color.gray, 0.35f));
                            renderer.SetPropertyBlock(block);
                        }
                    }
                    // Imported relics are authored around their own origin, not
                    // around a shelf's socket.  Seat the measured bounds after
                    // the final element tint so every relic rests on the shelf.
                    if (!shop)
                    {
                        // Lowest world-space bound across all renderers; if there are none it
                        // stays infinite and the model is left where it was placed.
                        float bottom = float.PositiveInfinity;
                        foreach (Renderer renderer in itemVisual.GetComponentsInChildren<Renderer>())
                            bottom = Mathf.Min(bottom, renderer.bounds.min.y);
                        if (!float.IsInfinity(bottom))
                            itemVisual.transform.position += Vector3.up * (transform.position.y - 0.016f - bottom);
                    }
                }
            }
        }
        if (emblem != null) emblem.gameObject.SetActive(false);
        string family = definition == null ? "" : definition.family;
        // Unknown or null families, including "value", fall back to the tan colour.
        Color colour = family == "success" ? new Color(0.4f, 0.85f, 0.74f)
            : family == "great" ? new Color(1f, 0.75f, 0.25f)
            : family == "hold" ? new Color(0.68f, 0.68f, 0.95f)
            : family == "defense" ? new Color(0.9f, 0.48f, 0.38f)
            : new Color(0.85f, 0.75f, 0.5f);
        if (emblem != null)
        {
            // Null definition gives empty text; "value" has its own label even without its own
            // colour, and any other family uses the last key.
            emblem.text = definition == null ? "" : (
                family == "success" ? ForgeLocalization.T("ui.23b6441130", null) :
                family == "great" ? ForgeLocalization.T("ui.4f1a07cbb0", null) :
                family == "hold" ? ForgeLocalization.T("ui.bb3ad48c0b", null) :
                family == "defense" ? ForgeLocalization.T("ui.2a87c14e4a", null) :
                family == "value" ? ForgeLocalization.T("ui.1970ef0edc", null) :
                ForgeLocalization.T("ui.98ae5928ae", null));
            emblem.color = colour;
        }
        // Dims the caption when the slot is empty.
        if (caption != null) caption.color = definition == null ? new Color(0.5f, 0.48f, 0.43f) : Color.white;
    }
}
