/*
 * Drives the camera from mouse, keyboard and UI events, and in track mode eases it toward a
 * registered target each frame. Update first handles the Space toggle. When control is on, render
 * mode is off and the Test component reports no slider selection, it then runs the reset, rotate,
 * slide/zoom and key-move handlers in that order. Two tracking modes share state: constant mode
 * keeps the current look direction and eases to distance2target, while free mode keeps target2cam
 * as a spherical offset that input edits directly. SwitchConstantValue converts between the modes,
 * and RegistPantoTarget must set the target before Start runs.
 */
using UnityEngine;
using System.Collections;

public class CamControler : MonoBehaviour {

    /// <summary>
    /// Used as the key-move speed in units per second and as a scale on middle-button slides.
    /// </summary>
    [SerializeField]
    [Range(0.1f, 10.0f)]
    float _positionStep = 2f;
    /// <summary>
    /// Degrees of rotation for a right-drag across the full screen width or height; at 90, dragging
    /// half the width turns the camera 45 degrees.
    /// </summary>
    [SerializeField]
    [Range(30f, 150f)]
    float _mouseSensitive = 90f;

    Transform _camTransform;
    /// <summary>
    /// Pivot for tracking, set only by RegistPantoTarget and read by Start, Update and
    /// SwitchConstantValue, so it must be registered before Start runs.
    /// </summary>
    Transform _targetTransform;
    /// <summary>
    /// Toggled by Space; when false, Update skips every user input handler, but tracking still
    /// runs.
    /// </summary>
    bool _cameraMoveActive = true;
    /// <summary>
    /// Mouse position captured on button press; the right-drag and middle-drag handlers share it,
    /// and each resets it on its own button-down.
    /// </summary>
    Vector3 _startMousePos;
    Vector3 _presentCamRotation;
    Vector3 _presentCamPos;

    /// <summary>
    /// Snapshot of target2cam at right-button press, so drag deltas are applied from the start of
    /// the drag instead of accumulating each frame.
    /// </summary>
    Vector3 _presentTarget2Cam;
    Quaternion _initialCamRotation;

    bool _uiMessageActiv;

    /// <summary>
    /// While true, Update ignores user input and SetCamInfo is allowed to place the camera.
    /// </summary>
    bool rendermode;

    [SerializeField]
    UnityEngine.UI.Button trackingSwitcher;

    /// <summary>
    /// When false, the camera is not moved toward the target, and input takes the same
    /// direct-transform branches as constant mode.
    /// </summary>
    bool trackmode = true;
    bool constant_pos = true;

    //target seen mode
    float distance2target = 5f;
    /// <summary>
    /// Free-mode offset from target to camera in spherical form: x is the radius, y the azimuth in
    /// the xz-plane in radians, and z the polar angle from +y in radians (see Cart2Spher).
    /// </summary>
    Vector3 target2cam = new Vector3(1f,0f,0f);

    float sight_x;
    float sight_y;

    [SerializeField]
    private Test test_cs;

    /// <summary>
    /// Scales free-mode drag angles (radians per full-screen drag), slide distance and scroll zoom.
    /// </summary>
    [SerializeField]
    [Range(0.1f, 10.0f)]
    float mouse_gain = 3f;

    [SerializeField]
    UnityEngine.UI.Dropdown constant_target;

    /// <summary>
    /// Captures the initial rotation for the P reset, selects the free-position dropdown entry and
    /// seeds target2cam from the current target-to-camera offset, so the flags start out matching
    /// free mode.
    /// </summary>
    void Start(){
        _camTransform = gameObject.transform;
        _initialCamRotation = gameObject.transform.rotation;
        rendermode = false;

        trackmode = true;

        constant_target.value = 1;

        //target seen mode
        Vector3 diff = _camTransform.position - _targetTransform.position;
        target2cam = Cart2Spher(diff);
        constant_pos = false;

    }

    void controller(){
        float horizontal = Input.GetAxis("Horizontal");
        float vertical = Input.GetAxis("Vertical");

        float horizontal2 = Input.GetAxis("Horizontal2") * 5;
        float vertical2 = Input.GetAxis("Vertical2") * 5;
 
        // Wraps yaw into [0, 360) before this frame's input is added, so the value can sit just
        // outside that range until the next call.
        if (sight_x >= 360.0f)
        {
               sight_x -= 360.0f;
        }
        else if (sight_x < 0)
        {
               sight_x = 360.0f + sight_x;
        }
        sight_x += horizontal2;
 
 
        // Once pitch is above 80 or below -90, it only accepts input that moves it back toward the
        // range; one step can still overshoot.
        if (sight_y > 80.0f)
        {
               if (vertical2 < 0)
               {
                   sight_y += vertical2;
               }
        } 
        else if (sight_y < -90.0)
        {
               if (vertical2 > 0)
               {
                   sight_y += vertical2;
               }
        }
        else
        {
               sight_y += vertical2;
        }
 
        
        
 
        // Rotates the WASD input by yaw in the xz-plane: at sight_x 90, vertical input moves along
        // +x and horizontal input along -z.
        float movex = Mathf.Sin(sight_x * Mathf.Deg2Rad) * vertical + Mathf.Sin((sight_x + 90.0f) * Mathf.Deg2Rad) * horizontal;
        float movez = Mathf.Cos(sight_x * Mathf.Deg2Rad) * vertical + Mathf.Cos((sight_x + 90.0f) * Mathf.Deg2Rad) * horizontal;
 
        this.transform.Translate(movex, 0, movez, Space.World);
 
        this.transform.localRotation = Quaternion.Euler(sight_y, sight_x, 0);

    }


    void Update(){

        CamControlIsActive ();

        bool slider_flag = test_cs.GetSliderSelectFlag ();

        // Input handlers run before tracking, so this frame's edits to distance2target and
        // target2cam are used at once; slider_flag keeps drags on UI sliders from moving the
        // camera.
        if (_cameraMoveActive && !rendermode && !slider_flag) {
            ResetCameraRotation ();

            CameraRotationMouseControl ();
            CameraSlideMouseControl ();
            CameraPositionKeyControl ();
        }

        //translate and rotate the camera according to the target's transform.
        if (trackmode) {
            /* lookat and target-cam distance of mouse wheel is constant mode */
            if (constant_pos) {
                Vector3 dif = _targetTransform.position - _camTransform.position;

                Quaternion targetRotation = Quaternion.LookRotation (dif, Vector3.up);
                // Keeps the current direction to the target but places the camera distance2target
                // away from it along that line.
                Vector3 targetPosition = _targetTransform.position - dif / dif.magnitude * distance2target;

                // A lerp factor of 0.03 closes 3% of the remaining gap per frame, so easing speed
                // depends on frame rate: a 10-unit gap becomes 9.7 after one frame.
                _camTransform.position = Vector3.Lerp (_camTransform.position, targetPosition, 0.03f);
                _camTransform.rotation = Quaternion.Lerp (_camTransform.rotation, targetRotation, 0.03f);
            }
            /* free mode */
            else {
                 
                // Free mode places the camera at the spherical offset from the target and points
                // it back along that offset.
                Vector3 direction = Spher2Cart (target2cam);
                Vector3 targetPosition = (_targetTransform.position + direction);
                Quaternion targetRotation = Quaternion.LookRotation (-direction, Vector3.up);

                _camTransform.position = Vector3.Lerp (_camTransform.position, targetPosition, 0.03f);
                _camTransform.rotation = Quaternion.Lerp (_camTransform.rotation, targetRotation, 0.03f);

            }
        }
    }

    /// <summary>
    /// camera control frag switch
    /// </summary>
    public void CamControlIsActive(){

        // The message coroutine starts only when none is running, so repeated presses within two
        // seconds do not stack timers.
        if(Input.GetKeyDown(KeyCode.Space)){
            _cameraMoveActive = !_cameraMoveActive;

            if(!_uiMessageActiv){
                StartCoroutine(DisplayUiMessage());
            }

            Debug.Log("CamControl : " + _cameraMoveActive.ToString());
        }
    }

    /// <summary>
    /// reset camera rotaion by pressing "p" 
    /// </summary>
    void ResetCameraRotation()
    {
        if (Input.GetKeyDown(KeyCode.P))
        {
            gameObject.transform.rotation = _initialCamRotation;
            Debug.Log("Cam Rotate : " + _initialCamRotation.ToString());
        }
    }


    /// <summary>
    /// rotate by dragging
    /// </summary>
    void CameraRotationMouseControl(){

        // On press, records the mouse position, current Euler angles and target2cam, so the held
        // branch computes absolute values from the drag start.
        if(Input.GetMouseButtonDown(1)){
            _startMousePos = Input.mousePosition;
            _presentCamRotation.x = _camTransform.transform.eulerAngles.x;
            _presentCamRotation.y = _camTransform.transform.eulerAngles.y;

            _presentTarget2Cam = target2cam;
        }

        if(Input.GetMouseButton(1)){
            // The drag is normalized by screen size and measured as start minus current, so
            // dragging right gives a negative value and decreases yaw.
            float _deltaMoveX = (_startMousePos.x - Input.mousePosition.x) / Screen.width;
            float _deltaMoveY = (_startMousePos.y - Input.mousePosition.y) / Screen.height;

            float camX = _presentCamRotation.x - _deltaMoveY * _mouseSensitive;
            float camY = _presentCamRotation.y + _deltaMoveX * _mouseSensitive;
            
            /* lookat and target-cam distance of mouse wheel is constant mode */
            if (constant_pos||!trackmode) {
                // With constant mode or tracking off, the drag sets the camera's Euler angles
                // directly, with roll fixed at zero.
                _camTransform.rotation = Quaternion.Euler (camX, camY, 0);
            }
            /* free mode */
            else {
                // Free mode edits the spherical offset instead: with mouse_gain 3, a full-width
                // drag changes the azimuth by 3 radians, and vertical drag changes the polar angle
                // the same way.
                target2cam.y = _presentTarget2Cam.y + _deltaMoveX * mouse_gain;
                target2cam.z = _presentTarget2Cam.z - _deltaMoveY * mouse_gain;
            }
        }

    }

    /// <summary>
    /// translate by dragging
    /// </summary>
    void CameraSlideMouseControl(){
        // Middle-button sliding only applies when the camera is moved directly; in free mode its
        // position comes from target2cam.
        if (constant_pos||!trackmode) {
            if (Input.GetMouseButtonDown(2)){
                
                _startMousePos = Input.mousePosition;
                _presentCamPos = _camTransform.position;
            }
            
            if (Input.GetMouseButton(2)){
                
                float _deltaMoveX = (_startMousePos.x - Input.mousePosition.x) / Screen.width;
                float _deltaMoveY = (_startMousePos.y - Input.mousePosition.y) / Screen.height;
                
                
                _deltaMoveX *= _positionStep;
                _deltaMoveY *= _positionStep;
                
                
                // The offset is built in camera space, so the slide follows the view's right and
                // up axes; with step 2 and gain 3, a full-width drag moves 6 units from the press
                // position.
                Vector3 pos = _camTransform.rotation * new Vector3(_deltaMoveX, _deltaMoveY, 0);
                pos = (pos * mouse_gain) + _presentCamPos;
                
                _camTransform.position = pos;
            }
        }
        float deltaScroll = Input.GetAxis("Mouse ScrollWheel");
        
        /* lookat and target-cam distance of mouse wheel is constant mode */
        if (constant_pos||!trackmode) {
            // The camera moves 3*deltaScroll along forward while distance2target shrinks by
            // 3*mouse_gain*deltaScroll; for a scroll of 0.1 and gain 3, that is 0.3 units versus
            // 0.9.
            _camTransform.position += _camTransform.forward * 3 * deltaScroll;
            distance2target -= deltaScroll * 3f * mouse_gain;

            // Floors the distance at 0.1 so it stays positive.
            if( distance2target <= 0.1f) {
                distance2target = 0.1f;
            }
        }
        /* free mode */
        else {
            // In free mode, scrolling changes only the radius of target2cam, which is floored at
            // 0.1.
            target2cam.x -= deltaScroll * 3f * mouse_gain;

            if( target2cam.x <= 0.1f) {
                target2cam.x = 0.1f;
            }
        }
        
    }


    /// <summary>
    /// move camera position by pressing w,s,a,d,e,q 
    /// </summary>
    void CameraPositionKeyControl()
    {
        // CurrentPosition is written back at the end in both branches; in free mode it is
        // unchanged, so only target2cam moves the camera.
        Vector3 CurrentPosition = _camTransform.position;

        /* lookat and target-cam distance of mouse wheel is constant mode */
        if (constant_pos||!trackmode) {
            if (Input.GetKey(KeyCode.D))
            {
                CurrentPosition += _camTransform.right * Time.deltaTime * _positionStep;
            }
            if (Input.GetKey(KeyCode.A))
            {
                CurrentPosition -= _camTransform.right * Time.deltaTime * _positionStep;
            }
            if (Input.GetKey(KeyCode.E))
            {
                CurrentPosition += _camTransform.up * Time.deltaTime * _positionStep;
            }
            if (Input.GetKey(KeyCode.Q))
            {
                CurrentPosition -= _camTransform.up * Time.deltaTime * _positionStep;
            }
            if (Input.GetKey(KeyCode.W))
            {
                CurrentPosition += _camTransform.forward * Time.deltaTime * _positionStep;
            }
            if (Input.GetKey(KeyCode.S))
            {
                CurrentPosition -= _camTransform.forward * Time.deltaTime * _positionStep;
            }
            // W and S also change distance2target by the same step length, since forward is a unit
            // vector, so constant-mode tracking keeps the new distance instead of easing back to
            // the old one.
            if (Input.GetKey (KeyCode.W)){
                distance2target -= (_camTransform.forward * Time.deltaTime * _positionStep).magnitude;
            }
            if (Input.GetKey (KeyCode.S)){
                distance2target += (_camTransform.forward * Time.deltaTime * _positionStep).magnitude;
            }
            if( distance2target <= 0.1f) {
                distance2target = 0.1f;
            }
        }
        
        /* free mode */
        else {
            // Free mode maps keys to spherical edits: A/D change the azimuth, Q/E the polar angle
            // and W/S the radius, each at _positionStep per second.
            if (Input.GetKey(KeyCode.D))
            {
                target2cam.y += Time.deltaTime * _positionStep;
            }
            if (Input.GetKey(KeyCode.A))
            {
                target2cam.y -= Time.deltaTime * _positionStep;
            }
            if (Input.GetKey(KeyCode.E))
            {
                target2cam.z += Time.deltaTime * _positionStep;
            }
            if (Input.GetKey(KeyCode.Q))
            {
                target2cam.z -= Time.deltaTime * _positionStep;
            }
            if (Input.GetKey(KeyCode.W))
            {
                target2cam.x -= Time.deltaTime * _positionStep;
            }
            if (Input.GetKey(KeyCode.S))
            {
                target2cam.x += Time.deltaTime * _positionStep;
            }
        }    
        _camTransform.position = CurrentPosition;
        
    }

    /// <summary>
    /// Keeps _uiMessageActiv true for about two seconds of frame time, during which OnGUI shows the
    /// control state.
    /// </summary>
    IEnumerator DisplayUiMessage(){
        _uiMessageActiv = true;
        float time = 0;
        while(time < 2.0f){
            time+=Time.deltaTime;
            yield return null;
        }
        _uiMessageActiv = false;
    }

    void OnGUI(){
        if(!_uiMessageActiv) return;

        GUI.color = Color.black;

        if(_cameraMoveActive){
            // The label is centered horizontally near the bottom edge, and its text states whether
            // camera control is enabled or disabled.
            GUI.Label(new Rect(Screen.width / 2 - 50, Screen.height - 30, 100, 20), "カメラ操作 有効");
        }

        if(!_cameraMoveActive){
            GUI.Label(new Rect(Screen.width / 2 - 50, Screen.height - 30, 100, 20), "カメラ操作 無効");
        }

    }

    public void GetCamInfo(out Quaternion rot, out Vector3 pos){

        rot = transform.rotation;
        pos = transform.position;

        return;
    }

    /// <summary>
    /// Ignored unless render mode is on; even then, tracking in Update still eases the camera
    /// afterward while trackmode is true.
    /// </summary>
    public void SetCamInfo(Quaternion rot, Vector3 pos){

        if (!rendermode) {
            return;
        }

        transform.rotation = rot;
        transform.position = pos;

        return;
    }

    public void SetRenderMode(bool flag){

        rendermode = flag;

        return;
    }

    /// <summary>
    /// Toggles trackmode and sets the button's child text to the name of the mode being switched
    /// into.
    /// </summary>
    public void SwitchCamControl(){        

        if (trackmode == true) {
            trackingSwitcher.GetComponentInChildren<UnityEngine.UI.Text> ().text = "Manual Mode";
            trackmode = false;
        } else {
            trackingSwitcher.GetComponentInChildren<UnityEngine.UI.Text> ().text = "Track Mode";
            trackmode = true;
        }

        return; 
    }

    /// <summary>
    /// Acts only when the dropdown index differs from the current mode, and derives the new mode's
    /// state from the live camera offset so the camera does not jump: entering constant mode takes
    /// the offset's length, entering free mode its spherical form.
    /// </summary>
    public void SwitchConstantValue(){
        //idx = 0 ->  constant distance mode

        int idx = constant_target.value;

        if (idx == 0 && constant_pos == false) {
            Vector3 diff = _camTransform.position - _targetTransform.position;
            distance2target = diff.magnitude;

            constant_pos = true;
        }
        //idx = 1 -> free position mode
        else if (idx == 1 && constant_pos == true) {
            Vector3 diff = _camTransform.position - _targetTransform.position;
            target2cam = Cart2Spher (diff);

            constant_pos = false;
        } 

    }

    //set center of rotatinon ( lookat)
    public void RegistPantoTarget(Transform target, float distance) {
        // Also sets the constant-mode distance; target2cam is left as is until SwitchConstantValue
        // converts it.
        _targetTransform = target;
        distance2target = distance;
    }


    /// <summary>
    /// Returns (radius, azimuth, polar), where azimuth is atan2(z, x) in the xz-plane and polar is
    /// the angle from +y; for example, (1, 0, 0) gives (1, 0, π/2).
    /// </summary>
    static Vector3 Cart2Spher(Vector3 cart_pos){

        return new Vector3 ( 
            Mathf.Sqrt(cart_pos.x * cart_pos.x + cart_pos.y * cart_pos.y + cart_pos.z * cart_pos.z),
            Mathf.Atan2(cart_pos.z, cart_pos.x),
            Mathf.Atan2(Mathf.Sqrt(cart_pos.x * cart_pos.x + cart_pos.z * cart_pos.z), cart_pos.y)
        );

    }

    /// <summary>
    /// Inverse of Cart2Spher with y as the up axis; (1, 0, π/2) maps back to (1, 0, 0).
    /// </summary>
    static Vector3 Spher2Cart(Vector3 spher_pos){

        return new Vector3 (
            spher_pos.x * Mathf.Sin(spher_pos.z) * Mathf.Cos(spher_pos.y),
            spher_pos.x * Mathf.Cos(spher_pos.z),
            spher_pos.x * Mathf.Sin(spher_pos.z) * Mathf.Sin(spher_pos.y)
        );

    }

}
