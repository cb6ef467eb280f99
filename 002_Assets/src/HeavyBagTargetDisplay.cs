using System.Collections;
using UnityEngine;

/// <summary>
/// The lit zone of a reflex round on the heavy bag: a disc on the bag's face where the player must
/// hit, shrinking as its time runs out, flashing green or red when it is answered.
/// </summary>
public sealed class HeavyBagTargetDisplay : MonoBehaviour
{
    private const float DiscSize = 0.16f;
    private const float AnswerFlashSeconds = 0.25f;

    private Transform disc;
    private Renderer discRenderer;
    private Coroutine flash;

    /// <summary>The zone shown, or -1 when nothing is lit.</summary>
    public int Zone { get; private set; } = -1;

    public void Show(int zone, Vector3 point, Vector3 outwardNormal)
    {
        EnsureDisc();
        if (flash != null)
        {
            StopCoroutine(flash);
            flash = null;
        }
        Zone = zone;
        disc.position = point + outwardNormal * 0.005f;
        disc.rotation = Quaternion.LookRotation(-outwardNormal, Vector3.up);
        discRenderer.material.color = new Color(1f, 0.85f, 0.2f, 1f);
        disc.gameObject.SetActive(true);
    }

    /// <summary>How much of the zone's time has gone: the disc shrinks towards nothing.</summary>
    public void SetProgress(float progress01)
    {
        if (disc == null || Zone < 0) return;
        float size = DiscSize * Mathf.Lerp(1f, 0.35f, Mathf.Clamp01(progress01));
        disc.localScale = new Vector3(size, size, 1f);
    }

    public void Hide()
    {
        Zone = -1;
        if (disc != null) disc.gameObject.SetActive(false);
    }

    public void Answered(bool correct)
    {
        if (disc == null || Zone < 0) return;
        discRenderer.material.color = correct ? new Color(0.2f, 0.9f, 0.35f, 1f) : new Color(0.9f, 0.2f, 0.2f, 1f);
        if (flash != null) StopCoroutine(flash);
        flash = StartCoroutine(HideAfterFlash());
    }

    private IEnumerator HideAfterFlash()
    {
        yield return new WaitForSecondsRealtime(AnswerFlashSeconds);
        flash = null;
        Hide();
    }

    private void EnsureDisc()
    {
        if (disc != null) return;
        GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
        quad.name = "ReflexTarget";
        // Only drawn: the glove must strike the bag, not the disc on it.
        Destroy(quad.GetComponent<Collider>());
        quad.transform.SetParent(transform, true);
        quad.transform.localScale = new Vector3(DiscSize, DiscSize, 1f);
        disc = quad.transform;
        discRenderer = quad.GetComponent<Renderer>();
    }
}
