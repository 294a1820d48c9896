/*
 * Needs a RectTransform so Unity calls OnRectTransformDimensionsChange on this component. Each
 * time it does, the current screen orientation is stored and the listener given to Init runs,
 * unless the orientation is Unknown. A run happens even when the orientation did not change.
 */
using UnityEngine;
using UnityEngine.Events;

[RequireComponent(typeof(RectTransform))]
internal class GPCOrientation : MonoBehaviour
{
    private UnityAction onOrientationChange;
    private ScreenOrientation orientation;
    public void Init(UnityAction changeListener)
    {
        orientation = Screen.orientation;
        onOrientationChange = changeListener;
    }

    void OnRectTransformDimensionsChange()
    {
        ScreenOrientation newOrientation = Screen.orientation;
        if (newOrientation != ScreenOrientation.Unknown)
        {
            GPCLogs.Log("GPCOrientation : Orientation changed from " + orientation + " to " + newOrientation, GPCLogs.LogLevel.SOME_EVENTS);
            orientation = newOrientation;
            if (onOrientationChange != null)
            {
                onOrientationChange();
            }
        }
    }
}
