using UnityEngine;

public class LinkFKSlider : MonoBehaviour
{
    [SerializeField]
    private UnityEngine.UI.Slider slider;

    [SerializeField]
    private UnityEngine.UI.InputField inputField;

    private MSViewerDLL.MSBody msbody;

    // Start is called before the first frame update
    void Start()
    {
        
    }


    public void SetMSBody(MSViewerDLL.MSBody msb)
    {
        this.msbody = msb;
    }

    // Update is called once per frame
    void Update()
    {
        
        // This runs every frame. SetMSBody must run before the first Update, or msbody is null.
        msbody.SetLinkAngle(inputField.text, slider.value);
    }



}
