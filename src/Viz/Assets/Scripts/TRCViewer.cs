/*
 * Plays back marker motion from a tab-separated TRC file as spheres, optionally joined by lines.
 * Start reads the whole file once: the marker count, one sphere per marker name, and one position
 * list per data row. If linedraw is set, it also reads a pair file and creates a line for each
 * pair. Update places every sphere at the current frame's positions, refreshes the lines, and
 * steps the frame at fps, wrapping to 0 after the last row.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

public class TRCViewer : MonoBehaviour
{
    public List<GameObject> links = new List<GameObject>();

    /// <summary>
    /// One entry per data row, each holding one position per marker in the order the marker names
    /// appear.
    /// </summary>
    public List<List<Vector3>> fdatas = new List<List<Vector3>>();
    private List<LineRenderer> lrs = new List<LineRenderer>();
    private List<GameObject> childs = new List<GameObject>();
    private List<GameObject> parents = new List<GameObject>();

    public string trcfile;
    public string trcconf;
    public int lnum;
    public int fnum;
    public int frame = 0;
    private float elapsedTime = 0;
    public int fps;
    public bool base_fix = true;

    public bool linedraw = false;

    public GameObject sphereprefab;
    private GameObject temp_prefab;

    [SerializeField]
    private Color lineColor;
    [SerializeField]
    private Color sphereColor;


    public int colornum = 0;

    // Start is called before the first frame update
    void Start()
    {
        using StreamReader sr = new StreamReader(trcfile);

        sphereprefab.name = "sphere";
        // Spheres are cloned from this coloured copy, so they all share sphereColor.
        temp_prefab = Instantiate(sphereprefab) as GameObject;

        temp_prefab.GetComponent<Renderer>().material.color = sphereColor;

        int rownum = 0;
        int colnum2 = 0;

        frame = 0;
        elapsedTime = 0f;

        //read trc file
        while (!sr.EndOfStream)
        {

            string[] dlist = sr.ReadLine().Split('\t');
            int ind = 0;

            List<Vector3> pos_list = new List<Vector3>();
            Vector3 pos = new Vector3();

            foreach (var d in dlist)
            {
                // The third row's fourth column holds the marker count, which bounds both the name
                // columns and the data columns.
                if(rownum==2 && ind == 3)
                {
                    lnum = Convert.ToInt32(d);
                }

                // In the fourth row, names sit in columns 2, 5, 8 and so on, one per marker. Once
                // lnum spheres exist, further names are skipped.
                if (rownum == 3 && ind % 3 == 2)
                {
                    // skip the dummy marker
                    if (colnum2 == lnum) { continue; }

                    GameObject temp = Instantiate(temp_prefab) as GameObject;
                    temp.name = d + "_" + this.gameObject.name;
                    links.Add(temp);
                    colnum2++;
                }

                // From the seventh row on, columns 2 to lnum*3+1 hold triples. Each value is
                // scaled by 0.001: the first becomes z, the second becomes negated x, the third
                // becomes y, and the point is stored after the third. Example: 100, 200, 300 gives
                // (-0.2, 0.3, 0.1). An empty cell counts as 0.
                if(rownum >= 6 && (ind >=2 && ind <=lnum*3+1)){
                    int target = (ind - 2) % 3;
                    float f_d = d == "" ? 0 : Convert.ToSingle(d);
                    f_d *= 0.001f;
                    switch (target)
                        {
                            case 0:
                                pos.z = f_d;
                                break;
                            case 1:
                                pos.x = -f_d;
                                break;
                            case 2:
                                pos.y = f_d;
                                pos_list.Add(pos);
                                break;
                        }
                }
                ind++;
            }
            if (rownum >= 6) { fdatas.Add(pos_list); }
            rownum++;
        }

        // rownum ends as the total row count, so this equals the number of data rows, which is the
        // size of fdatas.
        fnum = rownum + 1 - 7;

        if (linedraw)
        {

            Debug.Log("Start line draw");
            //read trc linkconf file and make linp
            using StreamReader sr2 = new StreamReader(trcconf);

            // The first two lines of the pair file are skipped as headers. Each later line names a
            // child marker and then a parent marker.
            sr2.ReadLine(); sr2.ReadLine();

            while (!sr2.EndOfStream)
            {

                string[] dlist = sr2.ReadLine().Split('\t');

                foreach (var d in dlist) { Debug.Log(d); }

                GameObject go0 = GameObject.Find(dlist[0] + "_" + this.gameObject.name);
                GameObject go1 = GameObject.Find(dlist[1] + "_" + this.gameObject.name);

                // The line renderer lives on a copy of the parent sphere.
                GameObject go2 = Instantiate(go1) as GameObject;
                LineRenderer lr = go2.AddComponent<LineRenderer>();

                lr.material = new Material(Shader.Find("Sprites/Default"));
                lr.startWidth = lr.endWidth = 0.01f;

                if (colornum == 0)
                {
                    lr.startColor = lr.endColor = Color.yellow;
                }
                else
                {
                    lr.startColor = lr.endColor = Color.green;
                }

                // Because this comes after the colornum branch, lineColor is the colour the line
                // keeps.
                lr.startColor = lr.endColor = lineColor;
                Debug.LogFormat("Color = {0}, [{1}]", lr.startColor, lineColor);

                lr.SetPosition(0, go0.transform.position);
                lr.SetPosition(1, go1.transform.position);
                lrs.Add(lr);

                childs.Add(go0);
                parents.Add(go1);
            }
        }
    }

    // Update is called once per frame
    void Update()
    {
        var linklist = fdatas[frame];
        var basePos = linklist[0];
        for (int i = 0; i < lnum; i++)
        {
            GameObject temp = links[i];

            if (base_fix)
            {
                // With base_fix, the first marker is pinned at (0, 1, 0) and the others keep their
                // offset from it.
                temp.transform.position = linklist[i] - basePos + new Vector3(0, 1.0f, 0);
            }
            else
            {
                temp.transform.position = linklist[i];
            }
            links[i] = temp;
        }

        for(int i = 0; i < childs.Count; i++)
        {
            GameObject child = childs[i];
            GameObject parent = parents[i];
            if (linedraw)
            {
                LineRenderer lr = lrs[i];
                lr.SetPosition(0, child.transform.position);
                lr.SetPosition(1, parent.transform.position);
            }
        }

        elapsedTime += Time.deltaTime;
        // At most one frame is advanced per Update, and leftover time carries over. Example: at
        // fps 30 with steady 0.02 s frames, the frame advances on about every second Update.
        if (elapsedTime > 1.0f / fps)
        {
            frame += 1;
            elapsedTime -= 1.0f / fps;
        }

        if (frame >= fnum)
        {
            frame = 0;
        }
    }
}
