/*
 * Loads musculoskeletal subjects (MSBody), keeps them in a list, and drives all of them to a
 * shared motion frame. It also builds a paged grid of toggles from an XML config that shows or
 * hides individual muscles, and runs record and render modes from LateUpdate that save numbered
 * PNG frames through GetCamTexture. Each subject is built through a fixed call order that shares
 * temp_msb: SetUpMSBodyBeforeLoadMotion, LoadBinaryMotion, SetUpMSBodyAfterLoadMotion, then
 * FinishSetUp. The Buttons dictionary filled in Start is the shared UI state that every mode
 * method enables or disables. subnum counts finished subjects and bounds every per-subject call.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

namespace MSViewerDLL
{
    /// <summary>
    /// MonoBehaviour that owns every loaded subject and the viewer UI state; its public methods are
    /// meant to be driven by UI events and a loader, with per-frame work done in Update and
    /// LateUpdate.
    /// </summary>
    public class MSServer : MonoBehaviour
    {


        /// <summary>
        /// One sample taken per LateUpdate while recording: the camera pose and the subject frame
        /// on screen at that moment, replayed later by the render mode.
        /// </summary>
        class MotionPerFrame{
            public Vector3 cam_pos;
            public Quaternion cam_rot;
            public int motion_frame;
        };

        /// <summary>
        /// Pairs a generated UI toggle with the muscle name it controls, so area-wide commands can
        /// reach both the toggle state and MSBody.SetMuscleDraw by name.
        /// </summary>
        class MuscleToggle{
            public Toggle toggle;
            public string name;
            public MuscleToggle(Toggle t, string s){
                toggle = t;
                name = s;
            }

        }

        /// <summary>
        /// Subject under construction between SetUpMSBodyBeforeLoadMotion and FinishSetUp; it is
        /// null after FinishSetUp, so LoadBinaryMotion or SetUpMSBodyAfterLoadMotion called before
        /// a new SetUpMSBodyBeforeLoadMotion throws NullReferenceException.
        /// </summary>
        private MSBody temp_msb;
        private bool motionload;
        private bool connect = false;
        /// <summary>
        /// Number of subjects committed by FinishSetUp, so it equals msbs.Count; it also names the
        /// next subject's GameObject, sets CheckID's upper bound, and gates the one-time muscle UI
        /// build.
        /// </summary>
        private int subnum = 0;


        private Button add_muscle;
        private InputField muscle_draw_on;

        private Button draw_all_on;

        private InputField muscle_draw_off;

        private Button draw_all_off;


        private CamControler cam;
        private GetCamTexture gcamtex;
        private bool recmotion = false;
        private bool rendermotion = false;
        private GameObject ui;
        private bool uiflag = true;
        private bool rawrender = false;
        /// <summary>
        /// Output frame counter for the render modes; each Start method resets it to 0, and the
        /// recorded render uses it as an index into recordedmotions.
        /// </summary>
        private int frame;
        /// <summary>
        /// Last frame passed to SetFrame(int); recorded into camera samples, used to place the
        /// camera target, and put into STL file names. SetFrame(int,int) does not change it.
        /// </summary>
        private int now_frame;
        private bool fullrender = false;
        private bool mp4record;

        Transform camTarget;
        CamControler cc;
        /// <summary>
        /// Rotation built from euler and applied to each subject's root object; TargetUpdate
        /// applies it to the averaged root position so the camera target matches the rotated
        /// bodies.
        /// </summary>
        Quaternion rotFixer;

        private List<MSBody> msbs = new List<MSBody>();
        Dictionary<string, Button> Buttons = new Dictionary<string, Button>();
        List<MotionPerFrame> recordedmotions = new List<MotionPerFrame>();
        /// <summary>
        /// Current muscle draw mode; SwitchMuscleDraw cycles TENSION to POWER to SKELETON and back
        /// to TENSION.
        /// </summary>
        private DS drawSwitcher = DS.TENSION;

        /// <summary>
        /// Euler angles in degrees for rotFixer; the default turns subjects by -90 degrees about X.
        /// </summary>
        [SerializeField]
        private Vector3 euler = new Vector3(-90,0,0);

        List<string> muscle_lists = new List<string>();

        [SerializeField]
        List<GameObject> muscle_select_elements = new List<GameObject>();

        /// <summary>
        /// Not read anywhere in this class; SetUpMSBodyAfterLoadMotion builds its config path from
        /// streamingAssetsPath instead.
        /// </summary>
        [SerializeField]
        string ms_draw_conf_path = "";

        [SerializeField]
        GameObject muscle_select_toggle_prefab;

        [SerializeField]
        Vector2 muscle_element_offset;
        [SerializeField]
        Vector2 muscle_element_translate;

        /// <summary>
        /// One page holds vertical times horizontal toggles, so the defaults give 27 * 2 = 54
        /// muscles per page.
        /// </summary>
        [SerializeField]
        int muscle_element_vertical_num = 27;
        [SerializeField]
        int muscle_element_horizontal_num = 2;

        /// <summary>
        /// Key into toggles, page_dict and page_obj_dict; it must match an area_name from the
        /// config, otherwise the dictionary indexers in the page and part-draw methods throw
        /// KeyNotFoundException.
        /// </summary>
        [SerializeField]
        string current_muscle_draw_area = "RightLeg";

        /// <summary>
        /// Toggles per area in creation order, column by column and page by page.
        /// </summary>
        Dictionary<string, List<MuscleToggle>> toggles
            = new Dictionary<string, List<MuscleToggle>>();

        /// <summary>
        /// Per area, the zero-based current page and the total page count; PageUp and PageDown keep
        /// the current page within 0..count-1.
        /// </summary>
        Dictionary<string, (int, int)> page_dict = new Dictionary<string, (int, int)>();//area:(current,num)
        
        /// <summary>
        /// Page GameObjects per area in page order, so list index i is page i in PageUpdate.
        /// </summary>
        Dictionary<string, List<GameObject>> page_obj_dict = new Dictionary<string, List<GameObject>>();

        [SerializeField]
        Text page_text;

        public int startframe
        {
            get;
            private set;
        }

        /// <summary>
        /// Starts at -1 and FinishSetUp raises it to the largest frame count among loaded subjects;
        /// full render and MP4 mode stop when frame reaches it.
        /// </summary>
        public int endframe
        {
            get;
            private set;
        } = -1;

        /// <summary>
        /// Copied from the most recently finished subject, so it reflects the last loaded one.
        /// </summary>
        public float fps
        {
            get;
            private set;
        } = 60.0f;

        [SerializeField]
        LinkFKSlider linkFKSlider;

        /// <summary>
        /// string型のデータをサーバから取得する
        /// </summary>
        /// <param name="url">URL</param>
        /// <returns>取得した文字列データ</returns>
        private string DownloadTextFile(string url)
        {

            // Sends the request and then polls isDone on the calling thread, so the caller is
            // blocked until the download finishes.
            UnityWebRequest request = new  UnityWebRequest(url);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SendWebRequest();

            while (!request.isDone) { } //ダウンロードが終わるまで待つ。

            // Every branch ends by returning downloadHandler.text, so a caller gets a string back
            // in all three cases and cannot tell an error from success by the return value.
            if (request.isNetworkError)
            {
                //通信エラー
            }
            else if (request.isHttpError)
            {
                //HTTPエラー
            }
            else
            {
                //通信成功（ダウンロード完了）
                return request.downloadHandler.text;
            }


            return request.downloadHandler.text;
        }

        /// <summary>
        /// Returns the live list rather than a copy; changes made by the caller affect every loop
        /// here that drives subjects.
        /// </summary>
        public List<MSBody> GetMSBodies(){
            return msbs;
        }

        // Use this for initialization
        void Start()
        {
            // Scene lookups by name; GameObject.Find returns null for a missing object, and
            // calling GetComponent on that null throws, so the scene must contain MainCam and
            // these MSSystem children.
            ui = GameObject.Find("MSSystem");
            uiflag = true;

            cam = GameObject.Find("MainCam").GetComponent<CamControler>();
            gcamtex = GameObject.Find("MainCam").GetComponent<GetCamTexture>();
            recmotion = false;
            rendermotion = false;
                Button switcher =  GameObject.Find("MSSystem/MuscleDrawSwitcher").GetComponent<Button>();
                Buttons.Add("switcher",switcher);
                // These six names are the keys every mode method indexes; Dictionary.Add throws on
                // a duplicate key, so this filling step can run only once per instance.
                foreach (string b in new[] { "start_record", "start_render", "end_record", "end_render", "full_render", "full_mp4recorder" })
                    Buttons.Add(b, GameObject.Find("MSSystem/" + b).GetComponent<Button>());
                muscle_draw_on = GameObject.Find("MSSystem/muscle_draw_on").GetComponent<InputField>();
                muscle_draw_off = GameObject.Find("MSSystem/muscle_draw_off").GetComponent<InputField>();

        }

        /// <summary>
        /// Needs temp_msb from SetUpMSBodyBeforeLoadMotion; it returns true in every case and does
        /// not report load failures.
        /// </summary>
        public bool LoadBinaryMotion(string motionpath){
            //Casting to FBMD
            Debug.Log("Start load binary motion file " + motionpath);
            temp_msb.LoadMotion(motionpath);
            return true;
        }

        public void SetUpMSBodyBeforeLoadMotion(){
            // A fresh GameObject named from subnum, e.g. "Subject0" for the first subject, carries
            // the new MSBody.
            GameObject subobj = new GameObject();
            subobj.name = "Subject" + subnum.ToString();
            temp_msb = subobj.AddComponent<MSBody>();
            temp_msb.SetCamera(Camera.main);
            temp_msb.Init();
        }

        /// <summary>
        /// Second half of subject setup: loads the body model and element data, rotates the
        /// subject, builds the muscle UI for the first subject only, loads the DOF table, adjusts
        /// link scales and hands the subject to the FK slider.
        /// </summary>
        public void SetUpMSBodyAfterLoadMotion(){
            GameObject subobj = temp_msb.gameObject;

            //Casting to PRM
            string prmpath = Application.streamingAssetsPath + "/xml/PRM_ENCODED.xml";
            string elempath = Application.streamingAssetsPath + "/xml/ELEM_ENCODED.xml";

            temp_msb.LoadBody(prmpath, elempath);
            // Recomputed for each subject from the same euler, so every subject and the camera
            // target share one rotation.
            rotFixer = Quaternion.Euler(euler);

            subobj.transform.rotation = rotFixer;

            string conf_path = Application.streamingAssetsPath + "/xml/muscle_area_conf.xml";
            // Only the first subject builds the toggle grid; later subjects still follow it
            // because every toggle handler loops over all of msbs.
            if (subnum == 0) MakeMuscleSelectUI(conf_path);

            string dofpath = Application.streamingAssetsPath + "/xml/DOF-database3_ENCODED.csv";
            temp_msb.LoadDOFConfigFile(dofpath);


            // Each pair replaces axes 0 and 2 of a link's lossy scale with their square root while
            // leaving axis 1 alone; for example 4 becomes 2 and 0.25 becomes 0.5, so values move
            // toward 1. Each call reads the current value, so running a pair twice would give the
            // fourth root.
            temp_msb.ChangeLinkLossyScaleLocally("RibVertebra12_X",0,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RibVertebra12_X",0)));
            temp_msb.ChangeLinkLossyScaleLocally("RibVertebra12_X",2,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RibVertebra12_X",2)));

            temp_msb.ChangeLinkLossyScaleLocally("RibVertebra11_X",0,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RibVertebra11_X",0)));
            temp_msb.ChangeLinkLossyScaleLocally("RibVertebra11_X",2,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RibVertebra11_X",2)));

            temp_msb.ChangeLinkLossyScaleLocally("RibVertebra10_X",0,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RibVertebra10_X",0)));
            temp_msb.ChangeLinkLossyScaleLocally("RibVertebra10_X",2,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RibVertebra10_X",2)));

            temp_msb.ChangeLinkLossyScaleLocally("RibVertebra9_X",0,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RibVertebra9_X",0)));
            temp_msb.ChangeLinkLossyScaleLocally("RibVertebra9_X",2,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RibVertebra9_X",2)));

            temp_msb.ChangeLinkLossyScaleLocally("RibVertebra8_X",0,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RibVertebra8_X",0)));
            temp_msb.ChangeLinkLossyScaleLocally("RibVertebra8_X",2,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RibVertebra8_X",2)));

            temp_msb.ChangeLinkLossyScaleLocally("RibVertebra7_X",0,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RibVertebra7_X",0)));
            temp_msb.ChangeLinkLossyScaleLocally("RibVertebra7_X",2,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RibVertebra7_X",2)));

            temp_msb.ChangeLinkLossyScaleLocally("RibVertebra6_X",0,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RibVertebra6_X",0)));
            temp_msb.ChangeLinkLossyScaleLocally("RibVertebra6_X",2,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RibVertebra6_X",2)));

            temp_msb.ChangeLinkLossyScaleLocally("RibVertebra5_X",0,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RibVertebra5_X",0)));
            temp_msb.ChangeLinkLossyScaleLocally("RibVertebra5_X",2,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RibVertebra5_X",2)));

            temp_msb.ChangeLinkLossyScaleLocally("RibVertebra4_X",0,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RibVertebra4_X",0)));
            temp_msb.ChangeLinkLossyScaleLocally("RibVertebra4_X",2,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RibVertebra4_X",2)));

            temp_msb.ChangeLinkLossyScaleLocally("RibVertebra3_X",0,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RibVertebra3_X",0)));
            temp_msb.ChangeLinkLossyScaleLocally("RibVertebra3_X",2,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RibVertebra3_X",2)));

            temp_msb.ChangeLinkLossyScaleLocally("RibVertebra2_X",0,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RibVertebra2_X",0)));
            temp_msb.ChangeLinkLossyScaleLocally("RibVertebra2_X",2,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RibVertebra2_X",2)));

            temp_msb.ChangeLinkLossyScaleLocally("RibVertebra1_X",0,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RibVertebra1_X",0)));
            temp_msb.ChangeLinkLossyScaleLocally("RibVertebra1_X",2,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RibVertebra1_X",2)));
            // The same square-root treatment of axes 0 and 2 continues for the chest, rib
            // cartilage, shoulder girdle and arm links; 27 links are adjusted in total.
            temp_msb.ChangeLinkLossyScaleLocally("Chest_X",0,Mathf.Sqrt(temp_msb.GetLinkLossyScale("Chest_X",0)));
            temp_msb.ChangeLinkLossyScaleLocally("Chest_X",2,Mathf.Sqrt(temp_msb.GetLinkLossyScale("Chest_X",2)));
            temp_msb.ChangeLinkLossyScaleLocally("RightCartilagoRib_X",0,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RightCartilagoRib_X",0)));
            temp_msb.ChangeLinkLossyScaleLocally("RightCartilagoRib_X",2,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RightCartilagoRib_X",2)));
            temp_msb.ChangeLinkLossyScaleLocally("LeftCartilagoRib_X",0,Mathf.Sqrt(temp_msb.GetLinkLossyScale("LeftCartilagoRib_X",0)));
            temp_msb.ChangeLinkLossyScaleLocally("LeftCartilagoRib_X",2,Mathf.Sqrt(temp_msb.GetLinkLossyScale("LeftCartilagoRib_X",2)));
            temp_msb.ChangeLinkLossyScaleLocally("RightShoulderClavicle_X",0,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RightShoulderClavicle_X",0)));
            temp_msb.ChangeLinkLossyScaleLocally("RightShoulderClavicle_X",2,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RightShoulderClavicle_X",2)));
            temp_msb.ChangeLinkLossyScaleLocally("RightShoulderBlade_X",0,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RightShoulderBlade_X",0)));
            temp_msb.ChangeLinkLossyScaleLocally("RightShoulderBlade_X",2,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RightShoulderBlade_X",2)));
            temp_msb.ChangeLinkLossyScaleLocally("LeftShoulderClavicle_X",0,Mathf.Sqrt(temp_msb.GetLinkLossyScale("LeftShoulderClavicle_X",0)));
            temp_msb.ChangeLinkLossyScaleLocally("LeftShoulderClavicle_X",2,Mathf.Sqrt(temp_msb.GetLinkLossyScale("LeftShoulderClavicle_X",2)));
            temp_msb.ChangeLinkLossyScaleLocally("LeftShoulderBlade_X",0,Mathf.Sqrt(temp_msb.GetLinkLossyScale("LeftShoulderBlade_X",0)));
            temp_msb.ChangeLinkLossyScaleLocally("LeftShoulderBlade_X",2,Mathf.Sqrt(temp_msb.GetLinkLossyScale("LeftShoulderBlade_X",2)));
            temp_msb.ChangeLinkLossyScaleLocally("RightShoulder_X",0,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RightShoulder_X",0)));
            temp_msb.ChangeLinkLossyScaleLocally("RightShoulder_X",2,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RightShoulder_X",2)));
            temp_msb.ChangeLinkLossyScaleLocally("RightElbowUlna_X",0,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RightElbowUlna_X",0)));
            temp_msb.ChangeLinkLossyScaleLocally("RightElbowUlna_X",2,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RightElbowUlna_X",2)));
            temp_msb.ChangeLinkLossyScaleLocally("RightElbowRadius_X",0,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RightElbowRadius_X",0)));
            temp_msb.ChangeLinkLossyScaleLocally("RightElbowRadius_X",2,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RightElbowRadius_X",2)));
            temp_msb.ChangeLinkLossyScaleLocally("RightHand_X",0,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RightHand_X",0)));
            temp_msb.ChangeLinkLossyScaleLocally("RightHand_X",2,Mathf.Sqrt(temp_msb.GetLinkLossyScale("RightHand_X",2)));
            temp_msb.ChangeLinkLossyScaleLocally("LeftShoulder_X",0,Mathf.Sqrt(temp_msb.GetLinkLossyScale("LeftShoulder_X",0)));
            temp_msb.ChangeLinkLossyScaleLocally("LeftShoulder_X",2,Mathf.Sqrt(temp_msb.GetLinkLossyScale("LeftShoulder_X",2)));
            temp_msb.ChangeLinkLossyScaleLocally("LeftElbowUlna_X",0,Mathf.Sqrt(temp_msb.GetLinkLossyScale("LeftElbowUlna_X",0)));
            temp_msb.ChangeLinkLossyScaleLocally("LeftElbowUlna_X",2,Mathf.Sqrt(temp_msb.GetLinkLossyScale("LeftElbowUlna_X",2)));
            temp_msb.ChangeLinkLossyScaleLocally("LeftElbowRadius_X",0,Mathf.Sqrt(temp_msb.GetLinkLossyScale("LeftElbowRadius_X",0)));
            temp_msb.ChangeLinkLossyScaleLocally("LeftElbowRadius_X",2,Mathf.Sqrt(temp_msb.GetLinkLossyScale("LeftElbowRadius_X",2)));
            temp_msb.ChangeLinkLossyScaleLocally("LeftHand_X",0,Mathf.Sqrt(temp_msb.GetLinkLossyScale("LeftHand_X",0)));
            temp_msb.ChangeLinkLossyScaleLocally("LeftHand_X",2,Mathf.Sqrt(temp_msb.GetLinkLossyScale("LeftHand_X",2)));

            // Called only after all 27 local scale changes above.
            temp_msb.AttachScale();

            // The slider gets the subject just built, so with several subjects it ends up bound to
            // the last one set up.
            linkFKSlider.SetMSBody(temp_msb);



        }


        /// <summary>
        /// Commits temp_msb to msbs, widens endframe, copies fps, clears temp_msb and advances
        /// subnum; it returns true in every case.
        /// </summary>
        public bool FinishSetUp(){
            msbs.Add(temp_msb);


            int frame_num = temp_msb.GetAllFrameNum();
            // endframe only grows, so it ends at the longest motion: subjects with 300 and 450
            // frames leave it at 450. Because it starts at -1, the first subject always sets it.
            if(endframe<frame_num)endframe = frame_num;

            fps = temp_msb.fps;

            // Clearing temp_msb means the next subject has to start again with
            // SetUpMSBodyBeforeLoadMotion.
            temp_msb = null;


            subnum++;

            return true;
        }

        /// <summary>
        /// Creates a new CamTarget object, registers it with the camera controller using the value
        /// 5.0f, and places it at once at the subjects' mean root position for frame 0. Calling it
        /// again makes another target and replaces camTarget.
        /// </summary>
        public void MakeTrackTarget(){
            GameObject target = new GameObject();
            camTarget = target.transform;
            target.name = "CamTarget";
            Debug.Log(camTarget);
            cc = GameObject.Find("MainCam").GetComponent<CamControler>();
            Debug.Log(cc);
            // Registration happens before TargetUpdate(0); TargetUpdate returns without moving the
            // target if no subject has been finished yet.
            cc.RegistPantoTarget(camTarget,5.0f);
            TargetUpdate(0);
        }


        public int GetAllFrameNum()
        {
            // Uses the first subject only and throws ArgumentOutOfRangeException if no subject has
            // been finished.
            return msbs[0].GetAllFrameNum();
        }

        public int GetAllFrameNum(int subID)
        {
            if (!CheckID(subID))
            {
                // -1 marks an invalid subject ID after CheckID has logged the error.
                return -1;
            }
            return msbs[subID].GetAllFrameNum();
        }

        public void SetFrame(int frame)
        {
            // Storing now_frame lets LateUpdate keep the camera target and recorded samples on the
            // frame the user last chose.
            now_frame = frame;
            foreach (MSBody msb in msbs)
            {
                msb.UpdateFrame(frame);
            }
        }

        public void SetFrame(int frame,int subID){
            if(!CheckID(subID)){
                return;
            }
            // Moves a single subject only; now_frame and the camera target stay where they were.
            msbs[subID].UpdateFrame(frame);

        }

        public void SetInitialPose(){
                foreach (MSBody msb in msbs)
                {
                    msb.SetInitialPose();
                }
        }

        /// <summary>
        /// Names and tension queries all go to the first subject; framedata is expected to come
        /// from GetFrameData of that same subject.
        /// </summary>
        public List<string> GetMuscleNames(){
            return msbs[0].GetMuscleNames();
        }
        public List<string> GetTendonNames(){
            return msbs[0].GetTendonNames();
        }
        public List<string> GetLigamentNames(){
            return msbs[0].GetLigamentNames();
        }
        public byte[] GetFrameData(int frame){
            return msbs[0].GetFrameData(frame);
        }

        public float GetMuscleTension(byte[] framedata,int id){
            return msbs[0].GetMuscleTension(framedata,id);
            }
        public float GetTendonTension(byte[] framedata,int id){
            return msbs[0].GetTendonTension(framedata,id);
            }
        public float GetLigamentTension(byte[] framedata,int id){
            return msbs[0].GetLigamentTension(framedata,id);
            }


        /// <summary>
        /// Valid IDs are 0..subnum-1; with subnum 2, IDs 0 and 1 pass, while -1 and 2 log an error
        /// and return false.
        /// </summary>
        private bool CheckID(int subID)
        {
            if (subID<0 || subID >= subnum)
            {
                UnityEngine.Debug.LogError("Subject ID range error: should be 0~(subnum-1)");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Discards any earlier recording, turns camera render mode off, and sets recmotion so
        /// LateUpdate appends one camera sample per frame until EndRecordMotion.
        /// </summary>
        public void StartRecordMotion()
        {
            cam.SetRenderMode(false);

            recmotion = true;
            recordedmotions = new List<MotionPerFrame>();

            Buttons["start_record"].interactable = false;
            Buttons["start_render"].interactable = false;
            Buttons["end_record"].interactable = true;
            Buttons["full_render"].interactable = false;
            Buttons["full_mp4recorder"].interactable = false;
        }

        /// <summary>
        /// Stops sampling and keeps recordedmotions for StartRenderMotion; end_render is not
        /// touched here.
        /// </summary>
        public void EndRecordMotion()
        {
            
            recmotion = false;
            Buttons["start_record"].interactable = true;
            Buttons["start_render"].interactable = true;
            Buttons["end_record"].interactable = false;
            Buttons["full_render"].interactable = true;
            Buttons["full_mp4recorder"].interactable = true;
        }


        /// <summary>
        /// With samples present, LateUpdate replays one sample per frame and saves a PNG of each.
        /// With none, rawrender makes it save PNGs of the live view without moving the camera or
        /// the subjects.
        /// </summary>
        public void StartRenderMotion()
        {
            if(recordedmotions.Count==0){
                rawrender = true;
                cam.SetRenderMode(false);
            }else{
                cam.SetRenderMode(true);
            }
            rendermotion = true;
            frame = 0;
            Buttons["start_record"].interactable = false;
            Buttons["start_render"].interactable = false;
            Buttons["end_render"].interactable = true;
            Buttons["full_render"].interactable = false;
            Buttons["full_mp4recorder"].interactable = false;
        }
    
        /// <summary>
        /// Also clears rawrender so the next render starts from the state recordedmotions decides.
        /// </summary>
        public void EndRenderMotion()
        {
            cam.SetRenderMode(false);
            rendermotion = false;
            rawrender = false;
            Buttons["start_record"].interactable = true;
            Buttons["start_render"].interactable = true;
            Buttons["end_render"].interactable = false;
            Buttons["full_render"].interactable = true;
            Buttons["full_mp4recorder"].interactable = true;
        }

        /// <summary>
        /// Steps every subject through frames 0..endframe-1 in LateUpdate, saving one PNG per
        /// frame, and disables all six buttons until it ends.
        /// </summary>
        public void StartFullRendering()
        {
            cam.SetRenderMode(true);
            Buttons["start_record"].interactable = false;
            Buttons["start_render"].interactable = false;
            Buttons["end_record"].interactable = false;
            Buttons["end_render"].interactable = false;
            Buttons["full_render"].interactable = false;
            Buttons["full_mp4recorder"].interactable = false;
            fullrender = true;
            frame = 0;
        }

        /// <summary>
        /// Same frame stepping as full render, but this class saves no PNGs in this mode.
        /// </summary>
        public void StartFullMP4Recording(){
            cam.SetRenderMode(true);
            Buttons["start_record"].interactable = false;
            Buttons["start_render"].interactable = false;
            Buttons["end_record"].interactable = false;
            Buttons["end_render"].interactable = false;
            Buttons["full_render"].interactable = false;
            Buttons["full_mp4recorder"].interactable = false;
            mp4record = true;
            frame = 0;
        }

        /// <summary>
        /// Each press moves to the next state and updates the button label to match it; SKELETON
        /// hides the muscle view, and TENSION and POWER differ only in the flag passed to
        /// SwitchMuscleDraw.
        /// </summary>
        public void SwitchMuscleDraw(){
            switch(drawSwitcher){
                case DS.SKELETON:
                    Buttons["switcher"].GetComponentInChildren<Text>().text = "Muscle Tension";
                    drawSwitcher = DS.TENSION;
                    foreach(MSBody msb in msbs){
                        msb.SetMuscleView(true);
                        msb.SwitchMuscleDraw(false);
                    }
                    break;
                case DS.TENSION:
                    Buttons["switcher"].GetComponentInChildren<Text>().text = "Muscle Power";
                    drawSwitcher = DS.POWER;
                    foreach(MSBody msb in msbs){
                        msb.SetMuscleView(true);
                        msb.SwitchMuscleDraw(true);
                    }
                    break;
                case DS.POWER:
                    Buttons["switcher"].GetComponentInChildren<Text>().text = "Skeletons";
                    drawSwitcher = DS.SKELETON;
                    foreach(MSBody msb in msbs){
                        msb.SetMuscleView(false);
                        msb.SwitchMuscleDraw(false);
                    }
                    break;


            }
        }


        /// <summary>
        /// True while full render, recorded render or MP4 mode runs; recording camera samples alone
        /// returns false.
        /// </summary>
        public bool GetRenderFlag(){
            if(fullrender || rendermotion ||mp4record)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Each area keeps its own current page in page_dict, so returning to an area shows the
        /// page it was left on.
        /// </summary>
        public void OnMuscleAreaSelect(string area_name){
            current_muscle_draw_area = area_name;
            PageTextUpdate();//テキスト更新
            PageUpdate();//描画更新
        }

        
        /// <summary>
        /// Activates only the page object whose list index equals the area's current page and hides
        /// the rest.
        /// </summary>
        private void PageUpdate(){
            int current = page_dict[current_muscle_draw_area].Item1;
            int cnt = 0;
                foreach(var page_obj in page_obj_dict[current_muscle_draw_area]){
                    if(cnt!=current){
                        page_obj.SetActive(false);
                    }else{
                        page_obj.SetActive(true);
                    }
                    cnt++;
                }
        }

        private void PageTextUpdate(){
            // Shows a 1-based page number: current 0 of 3 pages displays "1/3".
            page_text.text = string.Format("{0}/{1}",page_dict[current_muscle_draw_area].Item1+1,page_dict[current_muscle_draw_area].Item2);
        }

        /// <summary>
        /// SetIsOnWithoutNotify updates the toggles without firing
        /// OnMuscleSelectToggleValueChanged, so each subject gets one all-muscles call instead of
        /// one call per toggle.
        /// </summary>
        public void DrawAllOn(){
            foreach(MSBody msb in msbs){
                msb.SetMusclesAllDraw(true);
            }
            foreach(var key_value in toggles){
                foreach(var mt in key_value.Value){
                    mt.toggle.SetIsOnWithoutNotify(true);
                }
            }
        }

        public void DrawAllOff(){
            foreach(MSBody msb in msbs){
                msb.SetMusclesAllDraw(false);
            }
            foreach(var key_value in toggles){
                foreach(var mt in key_value.Value){
                    mt.toggle.SetIsOnWithoutNotify(false);
                }
            }
        }

        /// <summary>
        /// Only the current area's toggles are affected; each toggle is set without notification
        /// and its muscle is switched by name on every subject.
        /// </summary>
        public void DrawPartOn(){
            foreach(MSBody msb in msbs){
                foreach(var mt in toggles[current_muscle_draw_area]){
                    mt.toggle.SetIsOnWithoutNotify(true);
                    msb.SetMuscleDraw(true,mt.name);
                }
            }
        }

        public void DrawPartOff(){
            foreach(MSBody msb in msbs){
                foreach(var mt in toggles[current_muscle_draw_area]){
                    mt.toggle.SetIsOnWithoutNotify(false);
                    msb.SetMuscleDraw(false,mt.name);
                }
            }
        }

        /// <summary>
        /// Applies both fields in one call: the name in the on field is shown, then the name in the
        /// off field is hidden, so if both hold the same name the second loop leaves it hidden.
        /// </summary>
        public void AddMuscleDraw(){
            string mname_on = muscle_draw_on.text;
            foreach(MSBody msb in msbs){
                msb.SetMuscleDraw(true,mname_on);

            }
            string mname_off = muscle_draw_off.text;
            foreach(MSBody msb in msbs){
                msb.SetMuscleDraw(false,mname_off);
            }
        }


        public void SendDrawMuscleMessage()
        {

        }





        /// <summary>
        /// Tab shows or hides the whole MSSystem UI root.
        /// </summary>
        void Update(){
            if (Input.GetKeyDown (KeyCode.Tab))
            {
                uiflag = !uiflag;
                if(uiflag){
                    ui.active = true;
                    }else{
                        ui.active = false;
                    }
            }


        }


        /// <summary>
        /// The modes are checked in a fixed priority order (full render, MP4, recording, recorded
        /// render), so at most one runs each frame. The camera target update at the end runs in
        /// every case.
        /// </summary>
        private void LateUpdate()
        {
            if (fullrender)
            {   //フレームごとにすべて描画する
                foreach(MSBody msb in msbs){
                    msb.UpdateFrame(frame);
                }
                // The "0000" format pads to four digits, so frame 7 is written to images/0007.png.
                gcamtex.SavePNG("images/"+frame.ToString("0000")+".png");
                frame++;
                // With endframe 450, images 0000 to 0449 are written and the buttons return to
                // their idle state.
                if(frame==endframe){fullrender = false;
                    Buttons["start_record"].interactable = true;
                    Buttons["start_render"].interactable = true;
                    Buttons["end_record"].interactable = false;
                    Buttons["end_render"].interactable = false;
                    Buttons["full_render"].interactable = true;
                    Buttons["full_mp4recorder"].interactable = true;
                    cam.SetRenderMode(false);
                }
            }
            else if(mp4record){
                foreach(MSBody msb in msbs){
                    msb.UpdateFrame(frame);
                }
                frame++;
                if(frame==endframe){mp4record = false;
                    Buttons["start_record"].interactable = true;
                    Buttons["start_render"].interactable = true;
                    Buttons["end_record"].interactable = false;
                    Buttons["end_render"].interactable = false;
                    Buttons["full_render"].interactable = true;
                    Buttons["full_mp4recorder"].interactable = true;
                    cam.SetRenderMode(false);
                }
            }
            else if (recmotion)
            {   //フレームごと記録
                // The sample stores now_frame, so a recording captures both the camera moves and
                // any frame changes made through SetFrame while it runs.
                MotionPerFrame mpf = new MotionPerFrame();
                Vector3 campos;
                Quaternion camrot;
                cam.GetCamInfo(out camrot, out campos);
                mpf.cam_pos = campos;//カメラの位置
                mpf.cam_rot = camrot;//カメラの回転
                mpf.motion_frame = now_frame;//何フレーム目か
                recordedmotions.Add(mpf);
            }
            else if (rendermotion)
            {    //フレームごとに記録した位置で描画する
                if(!rawrender){
                    // Sample index equals the output frame, so output image n uses the nth
                    // recorded camera pose and subject frame.
                    MotionPerFrame mpf = recordedmotions[frame];
                    cam.SetCamInfo(mpf.cam_rot, mpf.cam_pos);
                    foreach (MSBody msb in msbs)
                    {
                        msb.UpdateFrame(mpf.motion_frame);
                    }
                }
                gcamtex.SavePNG("images/"+frame.ToString("0000")+".png");
                frame++;
                // Stops after the last sample: 120 samples give images 0000 to 0119 before
                // EndRenderMotion restores the buttons.
                if(recordedmotions.Count==frame){
                    EndRenderMotion();
                }
            }

                // Uses now_frame, not the render counter, so during a render the target stays at
                // the interactively chosen frame.
                TargetUpdate(now_frame);
        }

        /// <summary>
        /// Averages the root positions of all subjects at the given frame and rotates the mean by
        /// rotFixer; for example, roots (0,0,1) and (2,0,1) give (1,0,1) before rotation.
        /// </summary>
        void TargetUpdate(int _frame){
            if (camTarget == null || msbs.Count == 0) return;
            Vector3 mid = new Vector3(0,0,0);
            foreach(MSBody msb in msbs){
                Vector3 pos = msb.GetRootPos(_frame);
                mid+=pos;
            }
            mid/=msbs.Count;
            camTarget.position = rotFixer*mid;//まわしてやる
        }

        
        /// <summary>
        /// Reads the ms_areas/muscles/area elements of the config and matches each area to an
        /// object in muscle_select_elements. Under that object it builds pages of toggles, one per
        /// muscle element, and records them in toggles, page_dict and page_obj_dict.
        /// </summary>
        private void MakeMuscleSelectUI(string conf_file)
        {
            // The comparison is exact and case-sensitive, so a file ending in ".XML" is rejected
            // with the logged error.
            if (Path.GetExtension(conf_file) != ".xml")
            {
                                Debug.LogErrorFormat("Please edit {0} error : extension is not <.xml>", conf_file);
                return;
            }
            
            var doc_prm = XDocument.Load(conf_file);
            foreach(var area in doc_prm.Element("ms_areas").Element("muscles").Elements("area")){//select toggle ui for each area
                string area_name = area.Attribute("area_name").Value;
                string area_object_name = area.Attribute("object_name").Value;

                // Only the last path segment is matched against object names: "A/B/C" is looked up
                // as "C".
                string[] hs = area_object_name.Split('/');
                area_object_name = hs[hs.Length-1];
                var area_obj = muscle_select_elements.Find(obj=>obj.name == area_object_name);

                if(!area_obj){
                    Debug.LogWarning("There is no object named "+area_object_name);
                }else{
                    Debug.Log(string.Format("area object:{0}",area_obj));

                    //XML code
                    var muscles = area.Elements("muscle");
                    int cnt = 0;

                    //data
                    List<MuscleToggle> t;
                    // If an area_name appears twice in the config, the new toggles are appended to
                    // the list already stored for it.
                    if(toggles.ContainsKey(area_name)){
                        t = toggles[area_name];
                    }else{
                        t = new List<MuscleToggle>();
                    }

                    //make page
                    int page_num = Mathf.CeilToInt(muscles.Count()/(float)(muscle_element_horizontal_num*muscle_element_vertical_num));
                    bool finish = false;

                    // Each time an area is processed its current page resets to 0 and its page
                    // count is replaced.
                    page_dict[area_name] = (0,page_num);//number of page

                    List<GameObject> page_objs;
                    if(page_obj_dict.ContainsKey(area_name)){
                        page_objs = page_obj_dict[area_name];
                    }else{
                        page_objs = new List<GameObject>();
                    }

                    for(int page = 0; page<page_num; page++){
                        GameObject pageobj = new GameObject();//make group for this page
                        pageobj.name = string.Format("Page{0}",page+1);
                        pageobj.transform.parent = area_obj.transform;
                        // Anchors at (0,0) and (1,1) with zero offsets make each page fill the
                        // whole area object.
                        var pagert = pageobj.AddComponent<RectTransform>();
                        pagert.anchorMin = Vector2.zero;//0,0
                        pagert.anchorMax = Vector2.one;//1,1
                        pagert.pivot = Vector2.one*0.5f;
                        pagert.offsetMin = Vector2.zero;
                        pagert.offsetMax = Vector2.zero;


                        // Fills the page column by column: p picks the column and l the row within
                        // it.
                        for (int p = 0; p < muscle_element_horizontal_num; p++)
                        {
                            for (int l = 0; l < muscle_element_vertical_num; l++)
                            {
                                // cnt runs across pages, so with 54 per page the second page
                                // starts at the 55th muscle element.
                                var muscle = muscles.ElementAt(cnt);

                                var element_elem = GameObject.Instantiate(muscle_select_toggle_prefab);
                                element_elem.transform.parent = pageobj.transform;

                                
                        
                                var toggle = element_elem.GetComponent<Toggle>();
                                var elem_t = element_elem.GetComponent<RectTransform>();
                                

                                // Anchor and pivot at the top-left corner (0,1); the position is
                                // offset plus column times translate.x and row times translate.y,
                                // e.g. offset (10,-10) and translate (150,-20) place column 1, row
                                // 2 at (160,-50).
                                Vector2 pivot = Vector2.zero;
                                pivot.y = 1;
                                elem_t.anchorMin = pivot;
                                elem_t.anchorMax = pivot;
                                elem_t.pivot = pivot;
                                Vector3 localpos = new Vector3(muscle_element_offset.x + p*muscle_element_translate.x,
                                muscle_element_offset.y + muscle_element_translate.y*l,0);
                                    

                                elem_t.localPosition = localpos;

                                var txt = toggle.GetComponentInChildren<Text>();

                                
                                
                                // The name attribute becomes both the object name and the label;
                                // the label text is later read back as the muscle name.
                                element_elem.name = muscle.Attribute("name").Value;
                                txt.text = muscle.Attribute("name").Value;

                                // toggle is declared inside the loop, so each listener captures
                                // its own toggle and reports that one.
                                toggle.onValueChanged.AddListener((bool a) => OnMuscleSelectToggleValueChanged(toggle));

                                t.Add(new MuscleToggle(toggle,txt.text));
                                cnt++;

                                // Once every muscle is placed, finish breaks out of both inner
                                // loops and the page loop, so no empty trailing page is created.
                                if(cnt>=muscles.Count()){
                                    finish = true;
                                    break;
                                }
                            }

                            if(finish){
                                break;
                            }
                        }
                        // Only the first page starts visible, which matches the current page 0
                        // stored in page_dict.
                        if(page>0){
                            pageobj.SetActive(false);
                        }
                        page_objs.Add(pageobj);

                        if(finish){
                            break;    
                        }
                    }
    
                    toggles[area_name] = t;
                    page_obj_dict[area_name] = page_objs;
                }

            }
        }

        /// <summary>
        /// The muscle name is read from the toggle's label text, which MakeMuscleSelectUI set from
        /// the name attribute; the new isOn value is applied to every subject.
        /// </summary>
        public void OnMuscleSelectToggleValueChanged(Toggle change){
            string mname = change.GetComponentInChildren<Text>().text;
            bool sw = change.isOn;
            foreach(MSBody msb in msbs){
                msb.SetMuscleDraw(sw,mname);
            }
        }

        /// <summary>
        /// Stops at the last page (index count-1); text and visibility are refreshed even when the
        /// page does not change.
        /// </summary>
        public void PageUp(){
            int total = page_dict[current_muscle_draw_area].Item2;
            int next = page_dict[current_muscle_draw_area].Item1+1;
            if(next<total){
                page_dict[current_muscle_draw_area] = (next,page_dict[current_muscle_draw_area].Item2);
            }

            PageTextUpdate();
            PageUpdate();
        }

        /// <summary>
        /// Stops at page 0; as in PageUp, the text and page objects are refreshed on every call.
        /// </summary>
        public void PageDown(){
            int next = page_dict[current_muscle_draw_area].Item1-1;
            if(next>=0){
                 page_dict[current_muscle_draw_area] = (next,page_dict[current_muscle_draw_area].Item2);
            }

            PageTextUpdate();
            PageUpdate();
        }

        /// <summary>
        /// Writes one STL per subject, named from its loaded file's base name and now_frame:
        /// "walk.bin" at frame 120 becomes "walk_120.stl". The name carries no directory, so it is
        /// a relative path.
        /// </summary>
        public void WriteSTL(){
            foreach(var msb in msbs){
                string   fpath = Path.GetFileNameWithoutExtension(msb.loaded_file_path)+string.Format("_{0}.stl",now_frame);
                msb.WriteSTLFile(fpath);
            }
        }
    }
}
