/*
 * Builds a Unity musculoskeletal body from encoded XML descriptions and poses it frame by frame
 * from a binary motion file or from frames received over TCP. LoadSkeleton turns nested Joint
 * nodes into a GameObject hierarchy and records each link in parallel lists. LoadElement adds
 * virtual link points and muscle, tendon and ligament paths, handing them to MakeMuscle, and sums
 * the byte size of one frame (blength) and the offsets inside it. Calls must go in order:
 * SetCamera and Init first, LoadMotion for the header, LoadBody, then UpdateFrame or the TCP
 * methods. Link scales read by LoadMotion only reach the skeleton if it runs before LoadBody.
 */
using System.IO;

using System.Xml.Linq;
using System.Collections.Generic;
using System.Linq;
using System;
using UnityEngine;
using System.Text;
using System.Net.Sockets;
using KoKohh.RuntimeSTLExporter.Scripts;
using MathUtil;
using Cryptography.Utility;
using UnityEngine.Networking;


namespace MSViewerDLL
{
    /// <summary>
    /// WriteSTLFile fetches this exporter with GetComponent, so the attribute guarantees it is
    /// there.
    /// </summary>
    [RequireComponent(typeof(STLExporter))]
    public class MSBody : MonoBehaviour
    {
        /// <summary>
        /// Initial local rotation and joint type of one link, looked up by name whenever a frame is
        /// applied so joint angles are composed onto the rest pose.
        /// </summary>
        public struct Joint_ra
        {
            //リンクの名前、初期値の回転行列を入れる場所
            public string name;
            /// <summary>
            /// Rest-pose local rotation, converted from the XML relattitude matrix by
            /// Getquatfromrotmat_trans.
            /// </summary>
            public Quaternion ra;

            //jointのタイプを入れる
            //0:free,1:sphere,2:rotate(x),3:rotate(y),4:rotate(z),5:fixed
            public byte j_type;

            //作成コンストラクタ
            public Joint_ra(string _name, Quaternion _ra, byte _j_type)
            {
                name = _name;
                ra = _ra;
                j_type = _j_type;
            }
        }
        /// <summary>
        /// Per-link record kept in links; as a struct it is copied out of the list, so every edit
        /// must be written back by index.
        /// </summary>
        public struct Link
        {
            public string name;
            public GameObject obj;
            /// <summary>
            /// Last angles applied: 12 floats for free joints (position plus 3x3 matrix), 9 for
            /// sphere, 1 for single-axis rotate, 0 for fixed.
            /// </summary>
            public float[] currentAngle;
            //0:free,1:sphere,2:rotate(x),3:rotate(y),4:rotate(z),5:fixed
            public byte jtype;
            /// <summary>
            /// Same rest rotation as the matching Joint_ra, used by SetLinkAngle.
            /// </summary>
            public Quaternion initialAngle;

            /// <summary>
            /// Scale relative to the parent link; Vector3.one unless the motion file listed a scale
            /// for this name.
            /// </summary>
            public Vector3 localScale;
            /// <summary>
            /// Product of the localScale values of all ancestors, fixed at build time; AttachScale
            /// and the lossy getters use it.
            /// </summary>
            public Vector3 parentScale;
            /// <summary>
            /// Index of the parent in links, or -1 for top-level joints.
            /// </summary>
            public int parentID;
        }

        /// <summary>
        /// Mirrors whether the MakeMuscle renderer is on; SetMuscleView compares with it so it only
        /// toggles on a change.
        /// </summary>
        public bool with_muscle { get; set; } = true;
        public string loaded_file_path;

        /// <summary>
        /// Overwritten by the first float of the motion file header.
        /// </summary>
        public float fps { get; private set; } = 60.0f;
        [SerializeField, Range(1.0f, 10000.0f)] private float max_force_rate = 3000.0f;
        [SerializeField] private bool inverse_quat_mul = true;

        /// <summary>
        /// Empty GameObject created by Init and cloned as the template for every link without a
        /// mesh and for each path or virtual point.
        /// </summary>
        GameObject prefab4empty;
        Quaternion q0 = new Quaternion();//調整のためのクォータニオン
        /// <summary>
        /// MakeMuscle component added in LoadElement; every draw and update call goes through it,
        /// so those calls need LoadBody to have run.
        /// </summary>
        MakeMuscle elements;
        bool init;//こっちが最初にアクティブになった時
        bool active;//motionfileが読み込まれた時にオンになる
        bool connect;//TCP接続された時にオンになる
        //独自TCP関連
        string ip = "null";
        int portnum = -1;
        //独自TCP関連終
        //List系集合
        List<Joint_ra> jrs = new List<Joint_ra>();
        /// <summary>
        /// Every link built by InstantiateXML in depth-first order, fixed joints included; the
        /// order sets the parentID values.
        /// </summary>
        List<Link> links = new List<Link>();
        /// <summary>
        /// Non-fixed links in depth-first order; motion frames hold one record per entry in this
        /// exact order.
        /// </summary>
        List<GameObject> movablelinks = new List<GameObject>();
        /// <summary>
        /// Virtual link points, including the Right-named copies of left-side ones.
        /// </summary>
        List<GameObject> movablevlinks = new List<GameObject>();
        List<string> musclenames = new List<string>();
        List<string> tendonnames = new List<string>();
        List<string> ligamentnames = new List<string>();
        List<Tuple<string, float>> scales = new List<Tuple<string, float>>();//リンクスケール
        //Dikt系集合
        Dictionary<string, int> dof_ids_dict = new Dictionary<string, int>();
        /// <summary>
        /// Joint name (text before the first underscore) to every DOF id whose name starts with it.
        /// </summary>
        Dictionary<string, List<int>> dof_list_dict = new Dictionary<string, List<int>>();
        /// <summary>
        /// Appended on each click of a bone that has DOFs; cleared only by ResetClickedDOFs.
        /// </summary>
        List<string> clicked_dof_names = new List<string>();//クリックされたDOFID
        List<int> clicked_dof_ids = new List<int>();//クリックされたDOFID
        //Num系集合
        //frame関連
        int fnum;//モーションデータのフレーム数
        int nowframe;//現在のフレーム
        //モーションデータ(for binary file)
        byte[] nowbanm;//一フレームのモーションデータを入れるbyte配列
        byte[] allbytes;//モーションデータ丸々入れる．
        /// <summary>
        /// Byte index just past the motion header, where frame 0 begins.
        /// </summary>
        int headeroffset;//ヘッダーによるオフセット情報
        /// <summary>
        /// Bytes per frame, computed from the skeleton and element XML, not read from the motion
        /// file.
        /// </summary>
        public int blength;//一フレームのモーションのbyte配列長
        //リンク移動による情報ベースオフセット
        int vlinkoffset;
        /// <summary>
        /// Start of the muscle records: vlinkoffset plus 48 bytes per virtual point.
        /// </summary>
        int moffset;//筋素子のオフセット
        int toffset;//腱素子のオフセット
        int loffset;//靭帯のオフセット
        int coffset;//軟骨のオフセット
        //情報数
        int linknum;//リンク数(繊維断面積含む)
        int vlinknum;//仮想リンク数
        int mnum;//筋素子数
        int tnum;//腱素子数
        int lnum;//靭帯素子数
        int cnum;//軟骨素子数
        //独自TCP関連
        TcpClient client;
        NetworkStream ns;
        StreamReader sr;
        /// <summary>
        /// サーバからのデータを受け取って入れておく
        /// </summary>
        byte[] receivedAnm;
        StreamWriter sw;
        //独自TCP関連終
        Camera cam;
        /// <summary>
        /// Read-only access to links by index; returns a copy of the struct.
        /// </summary>
        public Link this[int key] => links[key];

        #region Load

        /// <summary>
        /// Busy-waits on the request inside the caller's frame, logging on every spin; on a network
        /// or HTTP error it logs and still returns the handler's text.
        /// </summary>
        string DownloadTextFile(string url)
        {
            var request = new UnityWebRequest(url);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SendWebRequest();
            while (!request.isDone)
            {
                Debug.Log("loading");
            }
            if (request.isNetworkError || request.isHttpError)
            {
                Debug.Log(request.error);
            }

            return request.downloadHandler.text;
        }

        /// <summary>
        /// Passes the path to AesUtil.DecodeToString and returns the decoded text; every XML and
        /// DOF config loader goes through here.
        /// </summary>
        string LoadEncodedFile(string path)
        {
            return AesUtil.DecodeToString(path);
        }
        /// <summary>
        /// Reads the whole file as text with a StreamReader.
        /// </summary>
        string LoadUnEncodedFile(string path)
        {
            return new StreamReader(path).ReadToEnd();
        }

        /// <summary>
        /// Same blocking loop as DownloadTextFile but returns the raw bytes.
        /// </summary>
        byte[] DownloadBinaryFile(string url)
        {
            var request = new UnityWebRequest(url);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SendWebRequest();
            while (!request.isDone)
            {
                Debug.Log("loading");
            }
            if (request.isNetworkError || request.isHttpError)
            {
                Debug.Log(request.error);
            }

            return request.downloadHandler.data;
        }
        #endregion

        private void Start()
        {
        }

        /// <summary>
        /// On a left click, raycasts from cam, so SetCamera must be called first; a hit on a
        /// BoneClicker adds that joint's DOF ids to the clicked lists.
        /// </summary>
        private void Update()
        {
            // Only the frame in which the button goes down counts, so holding it adds nothing
            // more.
            if (Input.GetMouseButtonDown(0)) // 左クリックされたら
            {
                Ray ray = cam.ScreenPointToRay(Input.mousePosition);
                RaycastHit hit;

                if (Physics.Raycast(ray, out hit))
                {
                    //Colliderを含むGameObjectの名前を表示
                    var clickedObj = hit.collider.gameObject;
                    Debug.Log("Obj name : " + clickedObj.name);
                    //BoneClickerがアタッチされているならば
                    if (clickedObj.GetComponent<BoneClicker>())
                    {
                        //骨をクリック
                        var bone_name = clickedObj.GetComponent<BoneClicker>().bone_name;
                        Debug.Log(bone_name + " is clicked");
                        StringBuilder sb = new StringBuilder();
                        // A bone name such as "A_mesh" becomes "A", matching the keys built in
                        // LoadDOFConfigFile.
                        string joint_name = bone_name.Split('_')[0];
                        if (dof_list_dict.ContainsKey(joint_name))
                        {
                            clicked_dof_names.Add(joint_name);
                            foreach (var i in dof_list_dict[joint_name])
                            {
                                sb.Append($"{i},");
                                // Clicking the same bone again appends its ids again; nothing here
                                // removes duplicates.
                                clicked_dof_ids.Add(i);
                            }
                            Debug.Log($"id list :{sb}");
                        }
                    }
                }
            }
        }

        //クリックされた骨リストをリセットするメソッド
        public void ResetClickedDOFs()
        {
            // Both lists are cleared together so names and ids stay in step.
            clicked_dof_ids.Clear();
            clicked_dof_names.Clear();
        }
        //M_InstantiateClass_Humanから呼び出される，プロセス始動に必要不可欠
        //カメラ情報を受け取る
        public void SetCamera(Camera _cam)
        {
            // Update dereferences this camera, so clicks before this call would fail.
            cam = _cam;
        }
        #region prefab4empty解体関連
        //M_InstantiateClass_Humanから呼び出される，プロセス始動に必要不可欠
        public void Init()
        {
            // Runs only once per component; later calls keep the existing template and state.
            if (init == false)
            {
                // LoadSkeleton and LoadElement clone prefab4empty, so Init must come before
                // LoadBody.
                if (prefab4empty == null)
                {
                    prefab4empty = new GameObject();
                }
                float[] iniMat = new float[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 };//初期値は単位行列で行きます．
                // An identity matrix goes through the matrix-to-quaternion path, giving the
                // identity rotation (0,0,0,1).
                q0 = Getquatfromrotmat_trans(iniMat);
                init = true;
                active = false;
                fnum = nowframe = 0;
            }
        }
        #endregion

        //M_InstantiateClass_Humanから呼び出される，骨格読み込み
        public void LoadBody(string prmxml, string elemxml)
        {
            // The skeleton must exist first, since LoadElement finds parent links by name with
            // FindDeep.
            LoadSkeleton(prmxml);
            LoadElement(elemxml);
        }

        //M_InstantiateClass_Humanから呼び出される，モーション読み込み
        public void LoadMotion(string motionfile)
        {
            // A wrong extension is only logged; the file is still read as binary motion below.
            if (Path.GetExtension(motionfile) != ".umsa")
            {
                Debug.LogErrorFormat("Please edit {0} error : extension is not <.umsa>", motionfile);
            }
            // Playback restarts at frame 0 for the new file.
            nowframe = 0;
            LoadBinaryMotion(motionfile);
            loaded_file_path = motionfile;
            // active marks that motion data is loaded; the same flag is set by ConnectTCP.
            active = true;
        }
        #region 引数2つ版LoadBody系関連
        /// <summary>
        /// Reads the decoded XML's root Joint element and builds each top-level child Joint under
        /// this GameObject, recursing through InstantiateXML.
        /// </summary>
        void LoadSkeleton(string xmlfile)
        {
            // Only direct Joint children of the root are taken here; deeper levels come from the
            // recursion.
            System.Collections.Generic.IEnumerable<XElement> jointnodes = XDocument.Parse(LoadEncodedFile(xmlfile)).Element("Joint").Elements("Joint");
            GameObject parent = this.gameObject;

            foreach (XElement child in jointnodes)
            {
                // Top-level links start with unit parent scale and parentID -1.
                InstantiateXML(child, parent, Vector3.one, -1);
            }
        }

        /// <summary>
        /// Applies the stored scales to the transforms: each link's wanted world scale is
        /// localScale times parentScale, combined through Div with the parent transform's current
        /// lossyScale to get localScale.
        /// </summary>
        public void AttachScale()
        {
            foreach (var link in this.links)
            {
                // Uses the live parent transform, so a change to any ancestor is taken into
                // account.
                var parent_scale = link.obj.transform.parent.lossyScale;
                var ideal_scale = Vector3.Scale(link.localScale, link.parentScale);
                link.obj.transform.localScale = ideal_scale.Div(parent_scale);
            }
        }

        /// <summary>
        /// Changes only the stored Link, not the transform; call AttachScale to apply it. Unknown
        /// names do nothing, and an axis outside 0 to 2 leaves the value as it was.
        /// </summary>
        public void ChangeLinkLocalScaleLocally(string linkName, int axis, float scale)
        {
            var linkIndex = links.FindIndex(l => l.name == linkName);

            if (linkIndex == -1)
            {
                return;
            }

            var link = links[linkIndex];
            switch (axis)
            {
                case 0: //x
                    link.localScale.x = scale;
                    break;
                case 1: //y
                    link.localScale.y = scale;
                    break;
                case 2: //z
                    link.localScale.z = scale;
                    break;
            }
            // Needed because link is a struct copy; without this write the change would be lost.
            links[linkIndex] = link;
        }

        /// <summary>
        /// Sets localScale so the link's scale relative to the root hits the given value; for
        /// example parentScale.x 2 and scale 1 give localScale.x 0.5.
        /// </summary>
        public void ChangeLinkLossyScaleLocally(string linkName, int axis, float scale)
        {
            var linkIndex = links.FindIndex(l => l.name == linkName);

            if (linkIndex == -1)
            {
                return;
            }

            var link = links[linkIndex];
            switch (axis)
            {
                case 0: //x
                    link.localScale.x = scale / link.parentScale.x;
                    break;
                case 1: //y
                    link.localScale.y = scale / link.parentScale.y;
                    break;
                case 2: //z
                    link.localScale.z = scale / link.parentScale.z;
                    break;
            }
            links[linkIndex] = link;
        }

        /// <summary>
        /// Returns the stored per-axis localScale, or -1 when the name is not found or the axis is
        /// not 0, 1 or 2.
        /// </summary>
        public float GetLinkLocalScale(string linkName, int axis)
        {
            var linkIndex = links.FindIndex(l => l.name == linkName);
            // -1 is the not-found value, since scales are expected to be positive.
            float returnValue = -1.0f;

            if (linkIndex == -1)
            {
                return returnValue;
            }

            var link = links[linkIndex];
            switch (axis)
            {
                case 0: //x
                    returnValue = link.localScale.x;
                    break;
                case 1: //y
                    returnValue = link.localScale.y;
                    break;
                case 2: //z
                    returnValue = link.localScale.z;
                    break;
            }
            return returnValue;
        }

        /// <summary>
        /// Returns localScale times parentScale on one axis, the inverse of
        /// ChangeLinkLossyScaleLocally; with parentScale 2 and localScale 0.5 it returns 1. Gives
        /// -1 for an unknown name or axis.
        /// </summary>
        public float GetLinkLossyScale(string linkName, int axis)
        {
            var linkIndex = links.FindIndex(l => l.name == linkName);
            float returnValue = -1.0f;

            if (linkIndex == -1)
            {
                return returnValue;
            }

            var link = links[linkIndex];
            switch (axis)
            {
                case 0: //x
                    returnValue = link.localScale.x;
                    returnValue *= link.parentScale.x;
                    break;
                case 1: //y
                    returnValue = link.localScale.y;
                    returnValue *= link.parentScale.y;
                    break;
                case 2: //z
                    returnValue = link.localScale.z;
                    returnValue *= link.parentScale.z;
                    break;
            }
            return returnValue;
        }

        /// <summary>
        /// Returns world positions for the names that exist, in request order; unknown names are
        /// left out, so the result may be shorter than the input.
        /// </summary>
        public List<(string, Vector3)> GetLinkPositions(List<string> linkNames)
        {
            List<(string, Vector3)> linkPositions = new List<(string, Vector3)>();
            foreach (string linkName in linkNames)
            {
                var linkIndex = links.FindIndex(l => l.name == linkName);
                if (linkIndex != -1)
                {
                    linkPositions.Add((linkName, links[linkIndex].obj.transform.position));
                }
            }
            return linkPositions;
        }
        /// <summary>
        /// Builds virtual points, muscles, tendons and ligaments from the element XML and sets the
        /// frame layout: moffset after the virtual points, then toffset, loffset and coffset, each
        /// where the previous group ended in blength.
        /// </summary>
        void LoadElement(string xmlfile)
        {
            // Virtual point bytes start right after the joint records summed during LoadSkeleton.
            moffset = vlinkoffset;
            string x = LoadEncodedFile(xmlfile);
            Debug.Log(x);
            XElement ms_elements = XDocument.Parse(x).Element("ms_elements");
            //全部の素子を回す
            //筋素子
            System.Collections.Generic.IEnumerable<XElement> muscle_nodes = ms_elements.Element("muscles").Elements("muscle");
            //腱素子
            System.Collections.Generic.IEnumerable<XElement> tendon_nodes = ms_elements.Element("tendons").Elements("tendon");
            //靭帯素子
            System.Collections.Generic.IEnumerable<XElement> ligament_nodes = ms_elements.Element("ligaments").Elements("ligament");
            //軟骨素子
            System.Collections.Generic.IEnumerable<XElement> cartilage_nodes = ms_elements.Element("cartilages").Elements("cartilage");
            //可動関節点素子
            System.Collections.Generic.IEnumerable<XElement> vlink_nodes = ms_elements.Element("virtual_links").Elements("virtual_link");
            //可動関節点の作成
            foreach (XElement child in vlink_nodes)
            {
                var child_name = child.Attribute("name").Value;
                string nearest_name = "";
                GameObject vlink;
                bool flag = true;

                // These two points get a fixed nearest link and keep their default rotation,
                // because the orientation step below is skipped for them.
                if (child_name == "LeftTransversusAbdominisB1_2_Virtual")
                {
                    nearest_name = "LeftTransversusAbdominisB1_Virtual";
                    flag = false;
                }
                else if (child_name == "LeftTransversusAbdominisB2_2_Virtual")
                {
                    nearest_name = "LeftTransversusAbdominisB2_Virtual";
                    flag = false;
                }
                else
                {
                    nearest_name = child.Attribute("nearest_name").Value;
                }

                // First pass only: each left-side point also gets a Right-named copy, parented to
                // the Right-named nearest link.
                if (child.Attribute("side").Value == "left")
                {
                    child_name = child_name.Replace("Left", "Right");
                    nearest_name = nearest_name.Replace("Left", "Right");
                    var splited_pos = child.Attribute("position").Value.Split(' ');
                    Debug.LogFormat("name={0}, n_name={1}", child_name, nearest_name);
                    // FindDeep returns null if the renamed parent does not exist, and .transform
                    // on it would then throw.
                    vlink = Instantiate(prefab4empty, FindDeep(nearest_name).transform);
                    // GetVec3_mirror keeps the file's x sign, and the value is used as a local
                    // position under the nearest link.
                    vlink.transform.localPosition = GetVec3_mirror(splited_pos);
                    vlink.name = child_name;

                    if (flag)
                    {
                        var splited_ori = child.Attribute("nearest_orientation").Value.Split(' ');
                        // Sets a world rotation from the nearest_orientation matrix, read as
                        // written (not transposed).
                        vlink.transform.rotation = Getquatfromrotmat(splited_ori);
                    }
                    movablevlinks.Add(vlink);
                    // Each point, copy or original, reserves 48 bytes in a frame.
                    moffset += 48;
                }
            }
            //仮想関節点の作成
            foreach (XElement child in vlink_nodes)
            {
                var child_name = child.Attribute("name").Value;
                string nearest_name;
                GameObject vlink;
                bool flag = true;

                if (child_name == "LeftTransversusAbdominisB1_2_Virtual")
                {
                    nearest_name = "LeftTransversusAbdominisB1_Virtual";
                    flag = false;
                }
                else if (child_name == "LeftTransversusAbdominisB2_2_Virtual")
                {
                    nearest_name = "LeftTransversusAbdominisB2_Virtual";
                    flag = false;
                }
                else
                {
                    nearest_name = child.Attribute("nearest_name").Value;
                }

                // Second pass: every point, left or not, is built once under its own name.
                var splited_pos = child.Attribute("position").Value.Split(' ');
                vlink = Instantiate(prefab4empty, FindDeep(nearest_name).transform);
                vlink.transform.localPosition = GetVec3_mirror(splited_pos);
                vlink.name = child_name;

                if (flag)
                {
                    var splited_ori = child.Attribute("nearest_orientation").Value.Split(' ');
                    vlink.transform.rotation = Getquatfromrotmat(splited_ori);
                }

                movablevlinks.Add(vlink);
                // So a left-side point costs 96 bytes in total and any other point 48.
                moffset += 48;
            }
            // MakeMuscle is added here and is initialised before any muscle is passed to it.
            elements = this.gameObject.AddComponent<MakeMuscle>();
            elements.InitialLoad();
            // Muscle records start where the virtual points end.
            blength = moffset;
            //筋素子の作成
            mnum = 0;
            foreach (XElement child in muscle_nodes)
            {
                // First pass adds only the R_ mirrors of left-side muscles; the second adds every
                // muscle as L_ or C_, so muscle index i in frames follows this order.
                AddMuscle_L2RandLC(child, "muscle", true);
            }
            foreach (XElement child in muscle_nodes)
            {
                AddMuscle_L2RandLC(child, "muscle", false);
            }
            //腱素子の作成
            tnum = 0;
            // Tendons follow the muscles in the frame, using the same two-pass order.
            toffset = blength;
            foreach (XElement child in tendon_nodes)
            {
                AddMuscle_L2RandLC(child, "tendon", true);
            }
            foreach (XElement child in tendon_nodes)
            {
                AddMuscle_L2RandLC(child, "tendon", false);
            }
            //靭帯素子の作成
            loffset = blength;
            lnum = 0;
            foreach (XElement child in ligament_nodes)
            {
                AddMuscle_L2RandLC(child, "ligament", true);
            }
            foreach (XElement child in ligament_nodes)
            {
                AddMuscle_L2RandLC(child, "ligament", false);
            }
            //軟骨素子の作成(実装していない)
            cnum = 0;
            // Cartilage only reserves bytes: 24 for a left-side entry, 12 otherwise; no objects
            // are built for it.
            coffset = blength;
            foreach (XElement child in cartilage_nodes)
            {
                if (child.Attribute("side").Value == "left")
                {
                    blength += 24;
                    cnum += 1;
                }
                else
                {
                    blength += 12;
                }
                cnum += 1;
            }
            //最後にトライパスを追加してメッシュを作るよ
            elements.Add_End_tri();
        }

        /// <summary>
        /// Adds one element of the given type. With L2Rflag true only left-side nodes go on, as R_
        /// mirrors with x negated and Left changed to Right in the link names; with it false every
        /// node goes on, left as L_ and the rest as C_. Each added element bumps its counter and
        /// reserves 12 bytes.
        /// </summary>
        void AddMuscle_L2RandLC(XElement muscle, string type, bool L2Rflag)
        {
            string name = muscle.Attribute("name").Value;
            string side = muscle.Attribute("side").Value;
            string rlcflag;
            // The prefix is chosen before the side filter, so a skipped call never uses it.
            if (L2Rflag)
            {
                rlcflag = "R_";
            }
            else if (side == "left")
            {
                rlcflag = "L_";
            }
            else
            {
                rlcflag = "C_";
            }
            // Returns before any counter or byte count changes, so skipped nodes leave no gap in
            // the layout.
            if (L2Rflag && side != "left")
            {
                return;
            }
            string type_name;
            if (type == "muscle")
            {
                type_name = "Mus_";
                mnum += 1;
            }
            else if (type == "tendon")
            {
                type_name = "Ten_";
                tnum += 1;
            }
            else if (type == "ligament")
            {
                type_name = "Lig_";
                lnum += 1;
            }
            else
            {
                // An unknown type adds no objects but still reserves 12 bytes.
                blength += 12;
                return;
            }
            IEnumerable<XElement> path_nodes = muscle.Element("paths").Elements("path");

            int npoints = path_nodes.Count<XElement>();
            float maxforce = float.Parse(muscle.Attribute("maxforce").Value);
            // Radius grows with the fourth root of maxforce: 2000 gives 2000/2=1000, sqrt 31.62,
            // sqrt 5.62, times 2 is 11.25, times 0.01 is about 0.112.
            float muscle_r = Mathf.Sqrt(Mathf.Sqrt(maxforce / 2.0f)) * 2.0f;
            muscle_r *= 0.01f;

            List<Transform> obj = new List<Transform>();
            foreach (XElement path in path_nodes)
            {
                // GetVec3 negates x; for an R_ mirror it is negated again, so a file x of 0.1 ends
                // at -0.1 for L_/C_ and 0.1 for R_.
                Vector3 localposition = GetVec3(path.Attribute("position").Value.Split(' '));
                string parentname = path.Attribute("link").Value;
                if (L2Rflag)
                {
                    localposition.x = -localposition.x;
                    parentname = parentname.Replace("Left", "Right");
                }
                Transform parent = FindDeep(parentname).transform;
                Transform pathobj = Instantiate(prefab4empty, parent).transform;
                pathobj.name = rlcflag + type_name + name + "_" + path.Attribute("no").Value;
                // Sets a world position, so the path point coordinates are taken as world space,
                // and the parent only decides what the point later moves with.
                pathobj.position = localposition;
                obj.Add(pathobj);
            }

            // Muscles get a radius from maxforce; tendons and ligaments share the tendon path
            // without one.
            if (type == "muscle")
            {
                elements.AddMuscle_1(obj, rlcflag + type_name + name);
                elements.AddMuscle_2_tri(maxforce, muscle_r, npoints);
                musclenames.Add(rlcflag + type_name + name);
            }
            else
            {
                elements.AddTendons_1(obj, rlcflag + type_name + name);
                elements.AddTendons_2_tri(npoints);
                if (type == "tendon")
                {
                    tendonnames.Add(rlcflag + type_name + name);
                }
                else if (type == "ligament")
                {
                    ligamentnames.Add(rlcflag + type_name + name);
                }
            }
            // One 12-byte record per element: three floats read in ImportBinaryMotion as max
            // force, muscle tension and tendon tension.
            blength += 12;
        }

        /// <summary>
        /// Builds one link and, recursively, its children. Missing relposition or relattitude give
        /// zero offset and identity rotation. Adds the link to links and jrs, and non-fixed links
        /// to movablelinks, adding their per-frame byte size to vlinkoffset. Returns the created
        /// object.
        /// </summary>
        GameObject InstantiateXML(XElement child, GameObject Parent, Vector3 parentScale, int parentID)
        {
            // The fallback attributes are only used to supply default text; they are not added to
            // the XML.
            string[] pos = (child.Attribute("relposition") ?? new XAttribute("relposition", "0 0 0")).Value.Split(' ');
            string[] rot = (child.Attribute("relattitude") ?? new XAttribute("relattitude", "1 0 0 0 1 0 0 0 1")).Value.Split(' ');
            float[] ra = new float[] { float.Parse(rot[0]), float.Parse(rot[1]), float.Parse(rot[2]), float.Parse(rot[3]), float.Parse(rot[4]), float.Parse(rot[5]), float.Parse(rot[6]), float.Parse(rot[7]), float.Parse(rot[8]) };
            GameObject linkobj = null;
            GameObject parentobj = null;
            //リンクオブジェクトをインスタンス化
            if (linkobj = (GameObject)Resources.Load("obj\\" + child.Attribute("name").Value))//linkobjにまずインスタンス化したいものをセット
            {
                // A prefab in Resources under obj\\<name> gives a visible mesh, which also gets
                // colliders so clicks can find this link.
                parentobj = Instantiate(linkobj, Parent.transform);
                AddMeshCollider(parentobj, child.Attribute("name").Value);
            }
            else//セットできなかったら
            {
                // Links with no prefab become empty transforms cloned from prefab4empty.
                parentobj = Instantiate(prefab4empty, Parent.transform);//仕方なく空オブジェクトを作る
            }
            //名前をつけて親のコンポーネントとしてpushback
            parentobj.name = child.Attribute("name").Value;
            // x is negated, the same flip that GetVec3 applies to path positions.
            parentobj.transform.localPosition = new Vector3(-float.Parse(pos[0]), float.Parse(pos[1]), float.Parse(pos[2]));
            // The matrix is read transposed and its quaternion x is negated, pairing with the x
            // flip of the position.
            Quaternion link_ra = Getquatfromrotmat_trans(ra);
            parentobj.transform.localRotation = link_ra;
            //它にアタッチされている関節を可動ならばmovablelinkに入れる
            var tmp_jt = child.Attribute("jointtype").Value;
            // Defaults to fixed (5), which keeps an empty currentAngle and adds no frame bytes.
            byte jointtype = 5;
            int arraylength = 0;
            // Every non-fixed link is listed here, even one whose type text matches none of the
            // cases below.
            if (tmp_jt != "fixed")
            {
                movablelinks.Add(parentobj);
                if (tmp_jt == "free")
                {
                    // Free joint record: 1 type byte plus 12 floats (3 position, 9 matrix) = 49
                    // bytes.
                    vlinkoffset += 49;
                    jointtype = 0;
                    arraylength = 12;
                }
                else if (tmp_jt == "rotate")
                {
                    // Rotate record: 1 type byte plus one angle float = 5 bytes; an axis other
                    // than x, y or z keeps jointtype 5.
                    vlinkoffset += 5;
                    var joint_axis = child.Attribute("axis").Value;
                    if (joint_axis == "x")
                    {
                        jointtype = 2;
                    }
                    else if (joint_axis == "y")
                    {
                        jointtype = 3;
                    }
                    else if (joint_axis == "z")
                    {
                        jointtype = 4;
                    }
                    arraylength = 1;
                }
                else if (tmp_jt == "sphere")
                {
                    // Sphere record: 1 type byte plus a 9-float matrix = 37 bytes.
                    vlinkoffset += 37;
                    jointtype = 1;
                    arraylength = 9;
                }
            }
            //構造体に情報を入れて，このビューワが持っている膨大な構造体リストlinkobjsにpushback
            Joint_ra jr = new Joint_ra(parentobj.name, link_ra, jointtype);
            jrs.Add(jr);
            Link link = new Link
            {
                obj = parentobj,
                name = parentobj.name,
                jtype = jointtype,
                initialAngle = link_ra,
                currentAngle = new float[arraylength],
                localScale = Vector3.one,
                parentScale = parentScale,
                parentID = parentID
            };
            //set scale if appendage
            int find_index = scales.FindIndex(s => s.Item1 == link.name);
            // Scales come from the motion header, so LoadMotion has to run before LoadBody for
            // them to apply; the scale is uniform on all axes.
            if (find_index != -1)
            {
                link.localScale = new Vector3(scales[find_index].Item2, scales[find_index].Item2, scales[find_index].Item2);
                // Children inherit the scale: with parentScale 1 and a listed 1.2, every child
                // gets parentScale 1.2.
                parentScale = Vector3.Scale(parentScale, link.localScale);
            }

            links.Add(link);
            // This link's index becomes the children's parentID, valid because it was just added
            // at the end.
            parentID = links.Count - 1;
            //子XMLファイル(階層構造が終わるまでインスタンス化を続ける)
            foreach (XElement grandchild in child.Elements("Joint"))
            {
                // Recursion is depth-first, so links and movablelinks hold each parent before its
                // children.
                InstantiateXML(grandchild, parentobj, parentScale, parentID);
            }
            return parentobj;
        }
        #endregion

        #region サーバから受け取った時系列モーションデータ･取ってくる･セット系関連

        /// <summary>
        /// Reads the whole file and parses the header: fps, frame count, link count, the scale
        /// list, then five element counts; frames start at headeroffset.
        /// </summary>
        void LoadBinaryMotion(string path)
        {

            int c = 0;
            // The full file stays in memory; every frame read slices it.
            allbytes = File.ReadAllBytes(path);
            fps = BitConverter.ToSingle(allbytes, c); c += 4;//float
            fnum = BitConverter.ToInt32(allbytes, c); c += 4;//fnum
            linknum = BitConverter.ToInt32(allbytes, c); c += 4;//int

            // Each scale entry is an int byte length, that many UTF-8 name bytes, then a float
            // scale.
            int scale_num = BitConverter.ToInt32(allbytes, c); c += 4;
            Debug.Log($"Scale param num ; {scale_num}");
            for (int i = 0; i < scale_num; i++)//リンクスケール関連
            {
                int buf_size = BitConverter.ToInt32(allbytes, c); c += 4;
                var buf = new System.ArraySegment<byte>(allbytes, c, buf_size).ToArray(); c += buf_size;
                string name = System.Text.Encoding.UTF8.GetString(buf);
                float scale = BitConverter.ToSingle(allbytes, c); c += 4;
                scales.Add(new Tuple<string, float>(name, scale));
                Debug.Log($"{name}: {scale} size : {buf_size}");
            }

            // These counts overwrite the fields, but LoadElement resets mnum, tnum, lnum and cnum
            // and counts them again while building.
            vlinknum = BitConverter.ToInt32(allbytes, c); c += 4;//仮想リンクの情報
            mnum = BitConverter.ToInt32(allbytes, c); c += 4;//筋の数
            tnum = BitConverter.ToInt32(allbytes, c); c += 4;//腱の数
            lnum = BitConverter.ToInt32(allbytes, c); c += 4;//靭帯の数
            cnum = BitConverter.ToInt32(allbytes, c); c += 4;//軟骨の数
            // Frame n starts at headeroffset + n * blength, with blength coming from LoadBody.
            headeroffset = c;
            Debug.LogFormat("lnum:{0},vlink:{1},m:{2},t:{3},l:{4},c:{5}", linknum, vlinknum, mnum, tnum, lnum, cnum);
        }

        public int GetAllFrameNum()
        {
            return fnum;
        }

        /// <summary>
        /// Walks the frame's joint records in movablelinks order and returns the position of the
        /// first free joint, x negated; if there is none it returns zero.
        /// </summary>
        public Vector3 GetRootPos(int frame)
        {
            // There is no range check; a frame outside 0 to fnum-1 makes the slice throw.
            byte[] buffer = new ArraySegment<byte>(allbytes, frame * blength + headeroffset, blength).ToArray();
            Vector3 rtn = new Vector3(0, 0, 0);
            int c = 0;
            for (int i = 0; i < movablelinks.Count; i++)
            {
                // The type byte in the data decides the record length, not the link's stored
                // jtype.
                byte jtype = buffer[c]; c += 1;
                GameObject link = movablelinks[i];
                int arraylength = 0;
                switch (jtype)
                {
                    case 0:
                        arraylength = 12;
                        break;
                    case 2:
                    case 3:
                    case 4:
                        arraylength = 1;
                        break;
                    case 1:
                        arraylength = 9;
                        break;
                }
                // Non-free records are skipped by their float count, e.g. 4 bytes for rotate and
                // 36 for sphere.
                if (jtype != 0)
                {
                    c += 4 * arraylength;
                    continue;
                }
                else
                {
                    float[] angle = new float[arraylength];
                    for (int j = 0; j < arraylength; j++)
                    {
                        angle[j] = BitConverter.ToSingle(buffer, c);
                        c += 4;
                    }
                    // The first three floats of a free record are the position; this matches the
                    // localPosition set in ImportBinaryMotion.
                    rtn = new Vector3(-angle[0], angle[1], angle[2]);
                    break;
                }
            }
            return rtn;
        }
        public List<string> GetMuscleNames()
        {
            return new List<string>(musclenames);
        }
        public List<string> GetTendonNames()
        {
            return new List<string>(tendonnames);
        }
        public List<string> GetLigamentNames()
        {
            return new List<string>(ligamentnames);
        }

        /// <summary>
        /// Returns a copy of one frame; out of range it logs and returns a single zero byte, which
        /// callers can detect by length.
        /// </summary>
        public byte[] GetFrameData(int frame)
        {
            // Valid frames are 0 to fnum-1; with fnum 100, frame 100 is rejected.
            if (frame < 0 || frame >= fnum)
            {
                Debug.LogError("Frame range error.");
                return new byte[1] { 0 };
            }
            return new ArraySegment<byte>(allbytes, frame * blength + headeroffset, blength).ToArray();
        }

        /// <summary>
        /// Reads the first float of the muscle's 12-byte record, the value ImportBinaryMotion
        /// passes as max_force; id counts in the two-pass build order.
        /// </summary>
        public float GetMuscleTension(byte[] framedata, int id)
        {
            return BitConverter.ToSingle(framedata, moffset + id * 12);
        }

        /// <summary>
        /// Tendon records start at toffset, 12 bytes each, first float.
        /// </summary>
        public float GetTendonTension(byte[] framedata, int id)
        {
            return BitConverter.ToSingle(framedata, toffset + id * 12);
        }

        public float GetLigamentTension(byte[] framedata, int id)
        {
            return BitConverter.ToSingle(framedata, loffset + id * 12);
        }

        /// <summary>
        /// Does nothing if the state already matches, so repeated calls with the same value are
        /// cheap.
        /// </summary>
        public void SetMuscleView(bool flag)
        {
            if (this.with_muscle != flag)
            {
                elements.meshrenderer.enabled = flag;
                this.with_muscle = flag;
            }
        }
        /// <summary>
        /// Applies one frame to the bones and then rebuilds muscle and tendon geometry, which
        /// follow the moved path points.
        /// </summary>
        public void UpdateFrame(int frame)
        {
            if (frame < 0 || frame >= fnum)
            {
                Debug.LogError("Frame range error.");
                return;
            }
            nowframe = frame;
            // Bones must move before UpdateMuscles and UpdateTendons, or the meshes would lag one
            // frame behind.
            ImportMotion(frame);
            elements.UpdateMuscles();
            elements.UpdateTendons();
        }

        /// <summary>
        /// Returns every movable link to its rest rotation and sets each muscle's values to (0, 1,
        /// 0), then rebuilds the meshes.
        /// </summary>
        public void SetInitialPose() {
            for (int i = 0; i < movablelinks.Count; i++) {
                var link = movablelinks[i];
                var ra = jrs.Find(jr => jr.name == link.name).ra;
                link.transform.localRotation = ra;
            }
            // mnum counts the muscles built by LoadElement, so indices match those used in
            // ImportBinaryMotion.
            for(int i = 0; i < mnum; i++) {
                elements.SetMuscleTensions(i,0,1,0);
            }
            elements.UpdateMuscles();
            elements.UpdateTendons();
        }

        /// <summary>
        /// 指定り関節リンクの角度をセットする(単一軸のジョイントのみ対応)
        /// </summary>
        /// <param name="linkName">リンク名</param>
        /// <param name="angle">角度(rad)</param>
        public void SetLinkAngle(string linkName, float angle)
        {
            var linkIndex = links.FindIndex(l => l.name == linkName);

            if (linkIndex == -1)
            {
                return;
            }

            // Only rotate joints (2 = x, 3 = y, 4 = z) take a single angle; any other type returns
            // unchanged.
            if (links[linkIndex].jtype != 2 && links[linkIndex].jtype != 3 && links[linkIndex].jtype != 4)
            {
                return;
            }
            float[] angles = new float[1];
            angles[0] = angle;
            // The angle in radians is applied on top of the rest rotation, so 0 gives back the
            // rest pose.
            links[linkIndex].obj.transform.localRotation = GetQuatFromAngle(links[linkIndex].jtype, links[linkIndex].initialAngle, angles);
            elements.UpdateMuscles();
            elements.UpdateTendons();
        }

        /// <summary>
        /// Slices the frame into nowbanm and applies it; there is no range check here, UpdateFrame
        /// does that.
        /// </summary>
        void ImportMotion(int frame)
        {
            nowbanm = new ArraySegment<byte>(allbytes, frame * blength + headeroffset, blength).ToArray();
            ImportBinaryMotion();
        }

        /// <summary>
        /// Decodes nowbanm: one record per movable link setting rotation (and position for free
        /// joints), then from moffset one 12-byte record per muscle. Tendon and ligament records
        /// are not read here.
        /// </summary>
        void ImportBinaryMotion()
        {
            int c = 0;
            for (int i = 0; i < movablelinks.Count; i++)
            {
                // The record layout must match the order of movablelinks, or every later offset
                // goes wrong.
                byte jtype = nowbanm[c]; c += 1;
                GameObject link = movablelinks[i];
                // Name lookup in links, so link names have to be unique.
                int linkobjsid = links.FindIndex(l => l.name == link.name);
                Link linkobj = links[linkobjsid];
                int arraylength = 0;
                switch (jtype)
                {
                    case 0:
                        arraylength = 12;
                        break;
                    case 2:
                    case 3:
                    case 4:
                        arraylength = 1;
                        break;
                    case 1:
                        arraylength = 9;
                        break;
                }
                // A type byte of 5 or anything unknown gives an empty array and reads no floats.
                float[] angle = new float[arraylength];
                for (int j = 0; j < arraylength; j++)
                {
                    angle[j] = BitConverter.ToSingle(nowbanm, c);
                    c += 4;
                }
                // Written back because Link is a struct copy.
                linkobj.currentAngle = angle;
                links[linkobjsid] = linkobj;
                // Uses the rest rotation saved at build time, so frame angles are always relative
                // to the rest pose.
                var tmp_ra = jrs.Find(jr => jr.name == link.name).ra;
                Quaternion ratmp = GetQuatFromAngle(jtype, tmp_ra, angle);
                link.transform.localRotation = ratmp;
                // Only free joints move; the x flip matches the one used for link positions from
                // the XML.
                if (jtype == 0)//移動可能ならば移動する．
                {
                    link.transform.localPosition = new Vector3(-angle[0], angle[1], angle[2]);
                }
            }

            // Skips the virtual point bytes, which are not read here.
            c = moffset;
            for (int i = 0; i < mnum; i++)
            {
                // The three floats are passed in file order: max force, muscle tension, tendon
                // tension.
                float max_force = BitConverter.ToSingle(nowbanm, c); c += 4;
                float muscle_tension = BitConverter.ToSingle(nowbanm, c); c += 4;
                float tendon_tension = BitConverter.ToSingle(nowbanm, c); c += 4;
                elements.SetMuscleTensions(i, max_force, muscle_tension, tendon_tension);
            }
        }
        #endregion

        #region 各筋骨格素子の描画設定系
        /// <summary>
        /// Passes the flag to every element in MakeMuscle.
        /// </summary>
        public void SetMusclesAllDraw(bool drawflag)
        {
            elements.SetAllDraw(drawflag);
        }

        /// <summary>
        /// The same name goes to both the muscle and the tendon draw switch, so a shared name hides
        /// or shows both.
        /// </summary>
        public void SetMuscleDraw(bool drawflag, string name)
        {
            elements.SetMuscleDraw(name, drawflag);
            elements.SetTendonDraw(name, drawflag);
        }
        #endregion
        //描画を管理する
        public void SwitchMuscleDraw(bool power)
        {
            // Sets the MakeMuscle PowerDraw property straight from the argument.
            elements.PowerDraw = power;
        }

        #region TCP関連
        //IPとポートの措定メソッド
        public void SetIP_Port(string _ip, int _portnum)
        {
            // Must run before ConnectTCP, which refuses the "null" ip and any port of -1 or less.
            ip = _ip;
            portnum = _portnum;
        }

        //接続メソッド
        public bool ConnectTCP()
        {
            // "null" and -1 are the unset values from the field defaults.
            if (ip == "null" || portnum <= -1)
            {
                Debug.LogError("Set Correct ip and port number");
                return false;
            }
            try
            {
                // A failed connect is caught, logged and reported as false, with no state changed.
                client = new TcpClient(ip, portnum);//ここでerror吐くことが多いから，IP,ポートを考慮しよう
            }
            catch
            {
                Debug.Log("error occurred in ConnectTCP()");
                return false;
            }
            // The reader is created, but frames are read as raw bytes from ns in ProcTCPData.
            ns = client.GetStream();
            sr = new StreamReader(ns);
            connect = true;
            active = true;
            return true;
        }
        //データの受信
        public bool ProcTCPData()
        {
            // Only reads when bytes are waiting, so it does not block when there is no data; it
            // also needs ConnectTCP to have succeeded.
            if (connect && ns.DataAvailable)
            {
                // Each message is exactly one frame of blength bytes, the same layout as a motion
                // file frame with no header.
                byte[] buffer = new byte[blength];
                int read = 0, n;
                while (read < blength && (n = ns.Read(buffer, read, blength - read)) > 0) read += n; // データの受信
                // A stream that ends before a full frame returns false and keeps the previous
                // receivedAnm.
                if (read < blength) return false;
                receivedAnm = buffer;
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Applies the last received frame and rebuilds the meshes; a buffer of the wrong size is
        /// refused. receivedAnm must have been set by a successful ProcTCPData.
        /// </summary>
        public bool ImportReceivedAnm()
        {
            // Guards against a frame that was received while blength had another value.
            if (receivedAnm.Length != blength)
            {
                return false;
            }
            else
            {
                // The received buffer becomes the current frame directly, without a copy.
                nowbanm = receivedAnm;
                ImportBinaryMotion();
                elements.UpdateMuscles();
                elements.UpdateTendons();
                return true;
            }
        }
        #endregion

        #region AddMeshCollider meshColliderを子孫含めてすべて追加する
        /// <summary>
        /// Gives the object and all its descendants that have a MeshFilter a MeshCollider and a
        /// BoneClicker with the link name, so a raycast on any sub-mesh resolves to that link.
        /// </summary>
        private void AddMeshCollider(GameObject parent, string b_name)
        {
            //親が持つメッシュにmesh colliderを付与
            if (parent.GetComponent<MeshFilter>())
            {
                parent.AddComponent<MeshCollider>();
                parent.AddComponent<BoneClicker>().SetBoneName(b_name);
            }
            // Recursion goes to every depth, so grandchildren and lower are covered too.
            AddMeshColliderToChilds(parent, b_name);
        }

        //孫以上にも付与させる
        private void AddMeshColliderToChilds(GameObject parent, string b_name)
        {
            // Objects without a MeshFilter are still descended into.
            foreach (Transform child in parent.transform)
            {
                GameObject child_obj = child.gameObject;
                if (child_obj.GetComponent<MeshFilter>())
                {
                    child_obj.AddComponent<MeshCollider>();
                    child_obj.AddComponent<BoneClicker>().SetBoneName(b_name);
                }

                //孫が持つメッシュにもmesh colliderを付与
                AddMeshColliderToChilds(child_obj, b_name);
            }
        }
        #endregion

        #region DOF系関連

        //How do use this method
        //at first, call LoadDofConfigFile()
        //after that, you get dof_ids_dict elements which consist string(joint name) and Int(DOF ID).
        public void LoadDOFConfigFile(string filename)
        {
            // The config is decoded through the same path as the XML files; the first line is
            // taken as a header and skipped.
            StringReader reader = new StringReader(LoadEncodedFile(filename));
            reader.ReadLine();// skip header

            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // Columns are id, name, type; a line with fewer than three fields would throw on
                // tokens[2].
                string[] tokens = line.Split(',');

                // if tokens[2] is fixed skip (fixed dof have not any control DOF Id)
                if (tokens[2] != "fixed") dof_ids_dict.Add(tokens[1], int.Parse(tokens[0]));
            }

            // Creates one empty list per joint prefix; Dictionary.Add above throws if a DOF name
            // appears twice.
            foreach (var kv in dof_ids_dict)
            {
                //Splitで_以降を消して登録
                var joint_name = kv.Key.Split('_');
                if (!dof_list_dict.ContainsKey(joint_name[0]))
                {
                    dof_list_dict.Add(joint_name[0], new List<int>());
                }
            }

            // Groups ids by prefix: rows "12,A_x,rotate" and "13,A_y,rotate" give
            // dof_list_dict["A"] = [12, 13].
            foreach(var kv in dof_ids_dict)
            {
                var name_element = kv.Key.Split('_');
                dof_list_dict[name_element[0]].Add(kv.Value);
            }
        }
        #endregion

        #region なんかよくわからないけどSTL出力するメソッド
        /// <summary>
        /// Resets the exporter, adds the muscle polygons from MakeMuscle, then writes to file_path;
        /// needs LoadBody so elements exists.
        /// </summary>
        public void WriteSTLFile(string file_path)
        {
            STLExporter exporter = GetComponent<STLExporter>();
            exporter.Initialize();

            elements.AddMusclePolygonsToSTLExporter(exporter);

            exporter.WriteSTL(file_path, true, false);
        }
        #endregion

        #region 小物
        /// <summary>
        /// Turns a joint record into a local rotation: rest rotation times the rotation from a 3x3
        /// matrix. Free joints take floats 3 to 11 as the matrix, sphere joints floats 0 to 8,
        /// rotate joints an axis rotation from angle[0] in radians.
        /// </summary>
        Quaternion GetQuatFromAngle(byte jtype, Quaternion ra, float[] angle) {
            float[] ra_new = new float[9];
            switch (jtype)
            {
                // The first three floats of a free record are the position, so the matrix starts
                // at index 3.
                case 0:
                    ra_new = new ArraySegment<float>(angle, 3, 9).ToArray();
                    break;
                // Standard right-handed rotation about x; with angle 0 it is the identity, leaving
                // ra unchanged.
                case 2://x軸
                    ra_new[0] = 1; ra_new[1] = 0; ra_new[2] = 0;
                    ra_new[3] = 0; ra_new[4] = Mathf.Cos(angle[0]); ra_new[5] = -Mathf.Sin(angle[0]);
                    ra_new[6] = 0; ra_new[7] = Mathf.Sin(angle[0]); ra_new[8] = Mathf.Cos(angle[0]);
                    break;
                case 3://y軸
                    ra_new[0] = Mathf.Cos(angle[0]); ra_new[1] = 0; ra_new[2] = Mathf.Sin(angle[0]);
                    ra_new[3] = 0; ra_new[4] = 1; ra_new[5] = 0;
                    ra_new[6] = -Mathf.Sin(angle[0]); ra_new[7] = 0; ra_new[8] = Mathf.Cos(angle[0]);
                    break;
                case 4://z軸
                    ra_new[0] = Mathf.Cos(angle[0]); ra_new[1] = -Mathf.Sin(angle[0]); ra_new[2] = 0;
                    ra_new[3] = Mathf.Sin(angle[0]); ra_new[4] = Mathf.Cos(angle[0]); ra_new[5] = 0;
                    ra_new[6] = 0; ra_new[7] = 0; ra_new[8] = 1;
                    break;
                // Other types (fixed 5 or unknown) keep the all-zero matrix, whose conversion
                // gives a zero quaternion.
                case 1:
                    ra_new = new ArraySegment<float>(angle, 0, 9).ToArray();
                    break;
            }
            // Composed as ra times the joint rotation, so the joint rotates in the link's rest
            // frame.
            return ra * Getquatfromrotmat_trans(ra_new);
        }
        /// <summary>
        /// Depth-first search of this object and all descendants, inactive ones included; returns
        /// the first name match or null.
        /// </summary>
        GameObject FindDeep(string name)
        {
            // The result includes this object's own transform, so the root name also matches.
            foreach (Transform c in this.gameObject.GetComponentsInChildren<Transform>(true)) {
                if (c.name == name) {
                    return c.gameObject;
                }
            }
            return null;
        }

        /// <summary>
        /// Flips x, the same as InstantiateXML does for relposition.
        /// </summary>
        Vector3 GetVec3(string[] pos)
        {
            return new Vector3(-float.Parse(pos[0]), float.Parse(pos[1]), float.Parse(pos[2]));
        }
        /// <summary>
        /// Keeps all three signs as in the file.
        /// </summary>
        Vector3 GetVec3_mirror(string[] pos)
        {
            return new Vector3(float.Parse(pos[0]), float.Parse(pos[1]), float.Parse(pos[2]));
        }
        /// <summary>
        /// Matrix-to-quaternion from text, reading the matrix as written rather than transposed;
        /// the x component is negated on return.
        /// </summary>
        static Quaternion Getquatfromrotmat(string[] _ra)
        {
            Quaternion _q0 = new Quaternion();
            double[] qed = new double[4];
            qed[0] = System.Math.Sqrt(1.0 + double.Parse(_ra[0]) - double.Parse(_ra[4]) - double.Parse(_ra[8])) / 2.0;
            qed[1] = System.Math.Sqrt(1.0 - double.Parse(_ra[0]) + double.Parse(_ra[4]) - double.Parse(_ra[8])) / 2.0;
            qed[2] = System.Math.Sqrt(1.0 - double.Parse(_ra[0]) - double.Parse(_ra[4]) + double.Parse(_ra[8])) / 2.0;
            qed[3] = System.Math.Sqrt(1.0 + double.Parse(_ra[0]) + double.Parse(_ra[4]) + double.Parse(_ra[8])) / 2.0;
            // Taking the largest of the four candidate magnitudes as the divisor keeps the other
            // three stable; for identity they are 0,0,0,1, so index 3 wins.
            double max = qed.Max();
            int index = Array.IndexOf(qed, max);
            switch (index)
            {
                case 0:
                    qed[1] = 1.0 / 4.0 / qed[0] * (double.Parse(_ra[1]) + double.Parse(_ra[3]));
                    qed[2] = 1.0 / 4.0 / qed[0] * (double.Parse(_ra[2]) + double.Parse(_ra[6]));
                    qed[3] = 1.0 / 4.0 / qed[0] * (double.Parse(_ra[7]) - double.Parse(_ra[5]));
                    break;
                case 1:
                    qed[0] = 1.0 / 4.0 / qed[1] * (double.Parse(_ra[1]) + double.Parse(_ra[3]));
                    qed[2] = 1.0 / 4.0 / qed[1] * (double.Parse(_ra[5]) + double.Parse(_ra[7]));
                    qed[3] = 1.0 / 4.0 / qed[1] * (double.Parse(_ra[2]) - double.Parse(_ra[6]));
                    break;
                case 2:
                    qed[0] = 1.0 / 4.0 / qed[2] * (double.Parse(_ra[2]) + double.Parse(_ra[6]));
                    qed[1] = 1.0 / 4.0 / qed[2] * (double.Parse(_ra[5]) + double.Parse(_ra[7]));
                    qed[3] = 1.0 / 4.0 / qed[2] * (double.Parse(_ra[3]) - double.Parse(_ra[1]));
                    break;
                case 3:
                    qed[0] = 1.0 / 4.0 / qed[3] * (double.Parse(_ra[7]) - double.Parse(_ra[5]));
                    qed[1] = 1.0 / 4.0 / qed[3] * (double.Parse(_ra[2]) - double.Parse(_ra[6]));
                    qed[2] = 1.0 / 4.0 / qed[3] * (double.Parse(_ra[3]) - double.Parse(_ra[1]));
                    break;
            }
            // The x negation matches the x flip applied to positions.
            _q0.x = -(float)qed[0];
            _q0.y = (float)qed[1];
            _q0.z = (float)qed[2];
            _q0.w = (float)qed[3];
            return _q0;
        }
        /// <summary>
        /// Same conversion on floats, but the off-diagonal terms are swapped, which reads the
        /// matrix transposed; used for relattitude and frame matrices.
        /// </summary>
        static Quaternion Getquatfromrotmat_trans(float[] _ra)
        {
            Quaternion _q0 = new Quaternion();
            double[] qed = new double[4];
            // Each entry is one of |x|, |y|, |z|, |w| of the quaternion; a rounding error that
            // makes the sum below zero gives NaN, which then cannot be the maximum.
            qed[0] = System.Math.Sqrt(1.0f + _ra[0] - _ra[4] - _ra[8]) / 2.0;
            qed[1] = System.Math.Sqrt(1.0f - _ra[0] + _ra[4] - _ra[8]) / 2.0;
            qed[2] = System.Math.Sqrt(1.0f - _ra[0] - _ra[4] + _ra[8]) / 2.0;
            qed[3] = System.Math.Sqrt(1.0f + _ra[0] + _ra[4] + _ra[8]) / 2.0;
            // With identity input: 0, 0, 0 and sqrt(4)/2 = 1, so case 3 sets x, y and z from zero
            // differences and the result is (0,0,0,1).
            double max = qed.Max();
            int index = Array.IndexOf(qed, max);
            switch (index)
            {
                case 0:
                    qed[1] = 1.0 / 4.0 / qed[0] * (_ra[3] + _ra[1]);
                    qed[2] = 1.0 / 4.0 / qed[0] * (_ra[6] + _ra[2]);
                    qed[3] = 1.0 / 4.0 / qed[0] * (_ra[5] - _ra[7]);
                    break;
                case 1:
                    qed[0] = 1.0 / 4.0 / qed[1] * (_ra[3] + _ra[1]);
                    qed[2] = 1.0 / 4.0 / qed[1] * (_ra[7] + _ra[5]);
                    qed[3] = 1.0 / 4.0 / qed[1] * (_ra[6] - _ra[2]);
                    break;
                case 2:
                    qed[0] = 1.0 / 4.0 / qed[2] * (_ra[6] + _ra[2]);
                    qed[1] = 1.0 / 4.0 / qed[2] * (_ra[7] + _ra[5]);
                    qed[3] = 1.0 / 4.0 / qed[2] * (_ra[1] - _ra[3]);
                    break;
                case 3:
                    qed[0] = 1.0 / 4.0 / qed[3] * (_ra[5] - _ra[7]);
                    qed[1] = 1.0 / 4.0 / qed[3] * (_ra[6] - _ra[2]);
                    qed[2] = 1.0 / 4.0 / qed[3] * (_ra[1] - _ra[3]);
                    break;
            }
            // Negating x mirrors the rotation in step with the negated x of positions.
            _q0.x = -(float)qed[0];
            _q0.y = (float)qed[1];
            _q0.z = (float)qed[2];
            _q0.w = (float)qed[3];
            return _q0;
        }
        #endregion
    }
}
