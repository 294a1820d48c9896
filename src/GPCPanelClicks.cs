/*
 * Turns clicks on an ad panel into calls to two optional listeners, one for the ad and one for the
 * empty area. After either listener runs, the GameObject holding this component is destroyed, so
 * each panel handles one click.
 */
using UnityEngine;

internal class GPCPanelClicks : MonoBehaviour
{
    private AdClickBehaviour adClickBehaviour;
    private VoidClickBehaviour voidClickBehaviour;

    public delegate void AdClickBehaviour();
    public delegate void VoidClickBehaviour();

    public void SetOnAdClickListener(AdClickBehaviour listener)
    {
        adClickBehaviour = listener;
    }
    public void SetOnVoidClickListener(VoidClickBehaviour listener)
    {
        voidClickBehaviour = listener;
    }

    public void OnAdClick()
    {
        if (adClickBehaviour != null)
        {
            adClickBehaviour();
        }
        // Destroy runs even with no listener set; Unity removes the object at the end of the
        // frame.
        Destroy(gameObject);
    }

    public void OnVoidClick()
    {
        if (voidClickBehaviour != null)
        {
            voidClickBehaviour();
        }
        Destroy(gameObject);
    }

}
