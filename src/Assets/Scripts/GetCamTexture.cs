/*
 * Renders the attached camera into an off-screen texture and saves the result as a PNG. Start
 * creates the 8x-antialiased RenderTexture, SetSize replaces it, and SavePNG renders through it
 * into a Texture2D, then encodes and writes it. Start must run before either of those calls, since
 * both use rT.
 */
using UnityEngine;

public class GetCamTexture : MonoBehaviour {

    public int width = 1280;
    public int height= 640;
    /// <summary>
    /// Passed as the RenderTexture's depth-buffer bits, not its color depth.
    /// </summary>
    int bitdepth = 24;

    public RenderTexture rT;
    public Texture2D tex;
    Camera maincam;

    // Use this for initialization
    void Start () {

        maincam = GetComponent<Camera>();

        rT = new RenderTexture(width,height,bitdepth);
        rT.antiAliasing = 8;

    }
    
    //==============================
    // RenderTextureをTexture2Dにコピーして返します。
    //==============================
    private Texture2D CreateTexture2D(RenderTexture rt){
        Texture2D resultTex = new Texture2D(rt.width, rt.height, TextureFormat.RGB24, false, false);
        // Points the camera at rt only for this render, then clears targetTexture and
        // RenderTexture.active. ReadPixels copies from the active render texture, so it must come
        // after rt is made active.
        maincam.targetTexture = rt;
        maincam.Render();

        RenderTexture.active = rt;
        resultTex.ReadPixels(new Rect(0f, 0f, rt.width, rt.height), 0, 0);

        Debug.Log ("render texture size : (" + rt.width + " x " + rt.height +")");

        resultTex.Apply();

        maincam.targetTexture = null;
        RenderTexture.active = null;

        return resultTex;
    }

    // Update is called once per frame
    void Update () {

    }

    public void SetSize(int _width, int _height, int _depth){

        width = _width;
        height = _height;
        bitdepth = _depth;

        // The old texture is released and destroyed before the new one is created at the new size.
        rT.Release ();
        Destroy (rT);

        rT = new RenderTexture(width,height, bitdepth);
        rT.antiAliasing = 8;

    }

    public void SavePNG(string path){

        tex = CreateTexture2D(rT);

        // Used only for the logged size: RGB24 holds 3 bytes per pixel, so 1280 x 640 gives
        // 2,457,600 bytes.
        byte[] temp = tex.GetRawTextureData();

        Debug.Log ("rawdata size : " + temp.Length);        

        byte[] bytes = tex.EncodeToPNG();
        System.IO.File.WriteAllBytes(path, bytes);
        Destroy(tex);
    }
   

}
