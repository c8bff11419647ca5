/*
 * Logs the positions of a configured list of link names, taken from the MSServer's first body, as
 * one tab-separated line per link: name, x, y, z.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


public class OutLinkPositions : MonoBehaviour
{
    [SerializeField]
    private MSViewerDLL.MSServer mSServer;

    [SerializeField]
    private List<string> linkNames = new List<string>();

    // Start is called before the first frame update
    void Start()
    {

    }

    // Update is called once per frame
    void Update() { }


    public void ObtainLinkPositions()
    {
        string outstr = "";

        List<MSViewerDLL.MSBody> msbodies = this.mSServer.GetMSBodies();
        List<(string, Vector3)> link_positions = new List<(string, Vector3)>();
        // Only the first body is read because the break ends the loop. With no bodies the list
        // stays empty and an empty string is logged.
        foreach (MSViewerDLL.MSBody body in msbodies)
        {
            link_positions = body.GetLinkPositions(this.linkNames);

            break;
        }

        foreach ((string, Vector3) tuple in link_positions)
        {
            outstr += String.Format("{0}\t{1}\t{2}\t{3}\n", tuple.Item1, tuple.Item2.x, tuple.Item2.y, tuple.Item2.z);
        }

        Debug.Log(outstr);
    }
}
