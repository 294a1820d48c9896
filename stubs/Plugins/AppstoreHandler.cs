// Stand-in for the app-store plug-in (no store can be had here): the store is a host, so opening
// it only logs the store ID.
using UnityEngine;

public class AppstoreHandler : MonoBehaviour
{
    public void openAppInStore(string appID)
    {
        Debug.Log("AppstoreHandler: opening the store on app " + appID);
    }
}
