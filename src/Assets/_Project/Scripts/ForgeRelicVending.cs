/*
 * Animates the vending hardware each frame from campaign state. It shows a two-digit credit
 * counter that bumps when the value changes and makes the red button travel after PressReroll. It
 * also updates the reroll price text and shows a price icon only for unsold offers while the shop
 * is presented. Awake records rest positions, so creditText and redButton must be assigned before
 * it runs.
 */
using UnityEngine;

/// <summary>Post-settlement hardware for the next stable: flat yet readable
/// sale windows, one charge counter, judge's-bowl intake, and an orthogonal
/// red reroll rocker with its own travel.</summary>
public sealed class ForgeRelicVending : MonoBehaviour
{
    public GPT6ForgeRoom room;
    public Transform intake, redButton;
    public TextMesh creditText, rerollText;
    public GameObject[] priceIcons;
    Vector3 textRest, buttonRest;
    /// <summary>
    /// Starts at -1 so the first Update sets the text without triggering a bump.
    /// </summary>
    int previousCredits = -1;
    float countPulse, buttonPulse;

    void Awake() { textRest = creditText.transform.localPosition; buttonRest = redButton.localPosition; }
    public void PressReroll() => buttonPulse = 0.24f;

    void Update()
    {
        int credits = room.Campaign.swordCredits;
        if (credits != previousCredits)
        {
            if (previousCredits >= 0) countPulse = 0.32f;
            // The "00" format pads to two digits, so 7 shows as "07".
            previousCredits = credits; creditText.text = credits.ToString("00");
        }
        countPulse = Mathf.Max(0, countPulse - Time.deltaTime);
        // Lifts the text up to 0.025 units at the midpoint of the 0.32 s bump.
        creditText.transform.localPosition = textRest + Vector3.up * (Mathf.Sin(countPulse / 0.32f * Mathf.PI) * 0.025f);
        creditText.color = Color.Lerp(new Color(0.88f, 0.81f, 0.63f), new Color(1f, 0.95f, 0.73f), countPulse / 0.32f);
        buttonPulse = Mathf.Max(0, buttonPulse - Time.deltaTime);
        // Pushes the button up to 0.018 units along local forward midway through the 0.24 s press.
        redButton.localPosition = buttonRest + Vector3.forward * (Mathf.Sin(buttonPulse / 0.24f * Mathf.PI) * 0.018f);
        rerollText.text = ForgeEnhancementBalance.Money(room.Campaign.RerollPrice) + " G";
        for (int i = 0; i < priceIcons.Length; i++)
        {
            // Icon i reads offers[i], so offers must have at least as many entries as priceIcons.
            var offer = room.Campaign.offers[i];
            priceIcons[i].SetActive(room.ShopPresentationReady && room.Campaign.shopping && offer != null && !offer.sold);
        }
    }
}
