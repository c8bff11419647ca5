/*
 * Drives playback of a motion loaded into the MSServer on this object. Start reads the motion file
 * path and an optional fps from the command line, sets the server up in a fixed order, and reads
 * the frame range. Each Update either advances frames for a recording run, or shows the current
 * frame and moves it. In auto mode the frame moves with time; in slider mode it moves by slider,
 * keys and buttons. Space pauses both modes. UI buttons call the public methods to switch modes,
 * step frames and start recording.
 */
using System;
using MSViewerDLL;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

public class Test : MonoBehaviour
{
    /// <summary>
    /// Snapshot of four anchor transforms' world positions for one frame, with a tab-separated text
    /// form.
    /// </summary>
    public struct AnchorRecord
    {
        public int frame { get; set; } // current frame
        public Vector3 center { get; private set; }
        public Vector3 right { get; private set; }
        public Vector3 left { get; private set; }
        public Vector3 eye_vector { get; private set; }

        // t: transform
        public void GetAnchorPos(Transform c_t, Transform r_t, Transform l_t, Transform eyevec_t)
        {
            this.center = c_t.position;
            this.right = r_t.position;
            this.left = l_t.position;
            this.eye_vector = eyevec_t.position;
        }

        /// <summary>
        /// Output looks like "12\t(x, y, z)\t(...)\t(...)\t(...)", with center, right, left and
        /// eye_vector in that order. Numbers use the current culture's format.
        /// </summary>
        public string GetString()
        {
            string ret_str = "";
            ret_str += frame.ToString();
            ret_str += "\t(";
            ret_str += center.x.ToString() + ", ";
            ret_str += center.y.ToString() + ", ";
            ret_str += center.z.ToString() + ")";
            ret_str += "\t(";
            ret_str += right.x.ToString() + ", ";
            ret_str += right.y.ToString() + ", ";
            ret_str += right.z.ToString() + ")";
            ret_str += "\t(";
            ret_str += left.x.ToString() + ", ";
            ret_str += left.y.ToString() + ", ";
            ret_str += left.z.ToString() + ")";
            ret_str += "\t(";
            ret_str += eye_vector.x.ToString() + ", ";
            ret_str += eye_vector.y.ToString() + ", ";
            ret_str += eye_vector.z.ToString() + ")";
            return ret_str;
        }
    }

    public List<AnchorRecord> records = new List<AnchorRecord>();

    private List<string> musclenames = new List<string>();
    private List<string> tendonnames = new List<string>();
    private List<string> ligamentnames = new List<string>();

    public int fnum;
    public int nowframe;
    public int fps = 60;

    [SerializeField]
    public int end_frame = 1000;

    private bool playflag = true;
    private bool loopflag = true;

    private string recdir = "test";

    public string binaryPath = "Assets/hogehoge.umsa";

    public GameObject CenterAnchor, LeftAnchor, RightAnchor, EyeVectorAnchor;
    private MSServer mSServer;

    private int muscleid;

    private float elapsed_time;

    private bool renderflag = false;

    public int start_frame = 0;

    //output
    private FileStream fs;
    private StreamWriter sw;

    //UI
    private bool autoplay = true;
    [SerializeField]
    private Button playSwitcher;

    [SerializeField]
    private Slider frameSlider;
    private bool sliderSelect = false;
    [SerializeField]
    private Text frameVis;

    // continuation if button is pushed 
    [SerializeField]
    private int up_counter = 0, down_counter = 0;

    private int cnt = 0;
    /// <summary>
    /// Running mean of Time.deltaTime over the auto-play Updates counted by cnt: each step computes
    /// (old mean × (cnt−1) + delta) / cnt.
    /// </summary>
    private float ave_delta_time = 0;

    [SerializeField]
    private GameObject error_UI_no_umsa_file;

    [SerializeField]
    private CamControler cam_controller;

    [SerializeField]
    private KeyCode frameUpKey, frameDownKey;

    [SerializeField]
    private Button frameUpButton, frameDownButton;

    private bool showInitialPose;

    // Start is called before the first frame update
    void Start()
    {
        renderflag = false;
        mSServer = gameObject.GetComponent<MSServer>();

        // command line arguments process
        string[] args = System.Environment.GetCommandLineArgs();

        // string for debug
        string debugStr = "";
        for (int i = 0; i < args.Length; i++)
        {
            debugStr += i.ToString();
            debugStr += ": ";
            debugStr += args[i];
            debugStr += ", ";
        }
        Debug.Log(debugStr);

        int end_index = 0;
        // The argument after the first one ending in ".exe" is the motion file, and the one after
        // that is an optional fps. With no such argument, end_index stays 0. Example:
        // ["viewer.exe", "a.umsa", "30"] gives the path "a.umsa" and fps 30.
        for (int i = 0; i < args.Length; i++)
        {
            if (Path.GetExtension(args[i]) == ".exe")
            {
                end_index = i;
                break;
            }
        }

        // Without a path, the error panel is shown and setup stops before the server loads
        // anything.
        if (args.Length < end_index + 2)
        {
            this.error_UI_no_umsa_file.SetActive(true);
            return;
        }
        this.binaryPath = args[end_index + 1];

        if (args.Length >= end_index + 3)
        {
            this.fps = Int32.Parse(args[end_index + 2]);
        }

        // Server setup runs in this order, with the motion loaded between the before-load and
        // after-load steps.
        this.mSServer.SetUpMSBodyBeforeLoadMotion();
        this.mSServer.LoadBinaryMotion(this.binaryPath);
        this.mSServer.SetUpMSBodyAfterLoadMotion();
        this.mSServer.FinishSetUp();
        this.mSServer.MakeTrackTarget();

        this.fnum = this.mSServer.GetAllFrameNum();

        this.start_frame = this.mSServer.startframe;
        this.end_frame = this.mSServer.endframe;
        // An end frame of -1 from the server is treated as playing up to the last frame.
        if(this.end_frame == -1) { this.end_frame = this.fnum; }

        Debug.Log("server fps : " + this.mSServer.fps);
        // A command-line fps takes precedence over the server's fps, which is truncated to an int.
        if (args.Length >= end_index + 3)
        {
            this.fps = Int32.Parse(args[end_index + 2]);
        }
        else
        {
            this.fps = (int)this.mSServer.fps;
        }
        Debug.Log("fps : " + this.fps);

        this.nowframe = this.start_frame;

        // Init UI slider
        frameSlider.wholeNumbers = true;
        frameSlider.minValue = 0;
        // The slider covers every frame index, 0 to fnum - 1, regardless of the start and end
        // frames.
        frameSlider.maxValue = fnum - 1;
    }

    /// <summary>
    /// Begins a recording run from start_frame with the camera in render mode. Update then calls
    /// only RecordUpdate until end_frame.
    /// </summary>
    public void StartFullRecord()
    {
        this.nowframe = this.start_frame;
        this.elapsed_time = 0.0f;
        this.renderflag = true;
        this.cam_controller.SetRenderMode(true);
    }

    private void EndFullRecord()
    {
        this.nowframe = this.start_frame;
        this.elapsed_time = 0.0f;
        this.renderflag = false;
        this.cam_controller.SetRenderMode(false);
    }

    private void RecordUpdate()
    {
        // The frame is set before advancing, so start_frame itself is rendered.
        this.mSServer.SetFrame(this.nowframe);
        this.elapsed_time += Time.deltaTime;
        // Whole frames elapsed at fps are added and their time is removed, leaving the remainder.
        // Example: at fps 60, an elapsed 0.025 s advances one frame and keeps about 0.0083 s.
        this.nowframe += Mathf.FloorToInt(this.elapsed_time * fps);
        this.elapsed_time -= (float)Mathf.FloorToInt(this.elapsed_time * fps) / this.fps;
        // Reaching end_frame resets to start_frame and leaves render mode.
        if (this.nowframe >= this.end_frame)
        {
            this.EndFullRecord();
        }

    }

    // Update is called once per frame
    void Update()
    {
        // if render mode, do render update
        if (this.renderflag == true)
        {
            // Disable sliders and stop flag
            this.frameUpButton.interactable = false;
            this.frameDownButton.interactable = false;

            this.RecordUpdate();
            return;
        }

        // The initial-pose toggle only changes what is shown; frame counting below carries on.
        if (this.showInitialPose)
        {
            this.mSServer.SetInitialPose();
        }
        else
        {
            this.mSServer.SetFrame(this.nowframe);
        }

        this.frameVis.text = this.nowframe.ToString();

        if (Input.GetKeyDown(KeyCode.Space))
        {
            Debug.Log("Space Key pushed");
            this.playflag = !this.playflag;
        }

        // Auto mode disables the frame buttons, makes the slider follow nowframe, and advances by
        // elapsed time, looping back to start_frame at end_frame.
        if (this.playflag == true && this.autoplay == true)
        {
            // Disable sliders and stop flag
            this.frameUpButton.interactable = false;
            this.frameDownButton.interactable = false;

            this.frameSlider.value = this.nowframe;

            this.elapsed_time += Time.deltaTime;
            this.nowframe += Mathf.FloorToInt(this.elapsed_time * fps);
            this.elapsed_time -= (float)Mathf.FloorToInt(this.elapsed_time * fps) / this.fps;

            cnt += 1;
            ave_delta_time = (ave_delta_time * (cnt - 1) + Time.deltaTime) / cnt;

            if (this.loopflag == true && this.nowframe >= this.end_frame)
            {
                this.nowframe = this.start_frame;
                return;
            }
        }
        else if (this.playflag == true && this.autoplay == false)
        {
            // Slider mode: the slider sets the frame and a key tap steps by one. The counters
            // track consecutive Updates with a key held, and past 50 the frame steps once every
            // Update. Steps stay within 0 to end_frame - 1.
            this.frameUpButton.interactable = true;
            this.frameDownButton.interactable = true;
            this.nowframe = (int)this.frameSlider.value;

            if (Input.GetKey(this.frameUpKey))
            {
                up_counter += 1;
            }
            else
            {
                up_counter = 0;
            }

            if (Input.GetKey(this.frameDownKey))
            {
                down_counter += 1;
            }
            else
            {
                down_counter = 0;
            }

            // Held keys are checked before single presses, and each step returns, so at most one
            // step happens per Update.
            if (up_counter > 50)
            {
                this.nowframe += 1;
                if (this.nowframe >= this.end_frame) { this.nowframe = this.end_frame - 1; }
                this.frameSlider.value = this.nowframe;
                return;
            }
            else if (down_counter > 50)
            {
                this.nowframe -= 1;
                if (this.nowframe < 0) { this.nowframe = 0; }
                this.frameSlider.value = this.nowframe;
                return;
            }
            else if (Input.GetKeyDown(this.frameUpKey))
            {
                this.nowframe += 1;
                if (this.nowframe >= this.end_frame) { this.nowframe = this.end_frame - 1; }
                this.frameSlider.value = this.nowframe;
                return;
            }
            else if (Input.GetKeyDown(this.frameDownKey))
            {
                this.nowframe -= 1;
                if (this.nowframe < 0) { this.nowframe = 0; }
                this.frameSlider.value = this.nowframe;
            }
        }

    }

    public void SwitchInitialPoseMode()
    {
        this.showInitialPose = !this.showInitialPose;
    }

    /// <summary>
    /// Button handler that steps one frame forward only while playing in slider mode, clamped to
    /// end_frame - 1.
    /// </summary>
    public void FrameUp()
    {
        if (!this.playflag) { return; }
        if (this.autoplay) { return; }

        this.nowframe += 1;
        if (this.nowframe >= this.end_frame) { this.nowframe = this.end_frame - 1; }
        this.frameSlider.value = this.nowframe;
    }

    public void FrameDown()
    {
        if (!this.playflag) { return; }
        if (this.autoplay) { return; }

        this.nowframe -= 1;
        if (this.nowframe < 0) { this.nowframe = 0; }
        this.frameSlider.value = this.nowframe;
    }

    private void StartMotion()
    {
        this.nowframe = this.start_frame;
        this.playflag = true;
    }

    private void StopMotion()
    {
        this.playflag = false;
    }

    private void EndMotion()
    {
    }

    /* start record which is operated by Record button */
    public void StartRenderMotion()
    {
        // Unlike StartFullRecord, this leaves nowframe, elapsed_time and the camera render mode as
        // they are.
        this.renderflag = true;
    }

    public void EndRenderMotion()
    {
        this.renderflag = false;
    }

    /* Do when switch button is pressed */
    public void AutoPlaySwitch()
    {
        // Toggles between auto and slider mode and labels the button with the mode now active.
        // Entering auto mode clears elapsed_time so that timing restarts from zero.
        if (this.autoplay == true)
        {
            this.playSwitcher.GetComponentInChildren<Text>().text = "Slider Mode";
            this.autoplay = false;
        }
        else
        {
            this.playSwitcher.GetComponentInChildren<Text>().text = "Auto Mode";
            this.autoplay = true;
            this.elapsed_time = 0.0f;
        }
    }

    public void onSliderSelect()
    {
        this.sliderSelect = true;
    }

    public void onSliderDeselect()
    {
        this.sliderSelect = false;
    }

    public bool GetSliderSelectFlag()
    {
        return this.sliderSelect;
    }

    public void CloseApplication()
    {
        Application.Quit();
    }
}
