using UnityEngine;
using UnityEngine.UI;

public class ButtonSyncronizer : MonoBehaviour
{
  private enum VisualizeType
  {
    Synchro,
    Reverse,
  }

  private enum ListenType
  {
    Active,
    Interact,
  }

  [SerializeField]
  private VisualizeType visualize_type;

  [SerializeField]
  private ListenType listen_type;

  [SerializeField]
  private Button target_button;

  [SerializeField]
  private GameObject target_object;

  // Start is called before the first frame update
  void Start() { }

  // Update is called once per frame
  void Update()
  {
    // Ends true when the watched state matches under Synchro, or is the inverse under Reverse.
    bool flag = false; // visibled or not
    if (this.listen_type == ListenType.Active)
    {
      // activeSelf reads the button's own flag, so it stays true even when a parent object is
      // inactive.
      if (this.target_button.gameObject.activeSelf)
      {
        flag = (this.visualize_type == VisualizeType.Synchro ? true : false);
      }
      else
      {
        flag = (this.visualize_type == VisualizeType.Synchro ? false : true);
      }
    }
    else if (this.listen_type == ListenType.Interact)
    {
      if (this.target_button.interactable)
      {
        flag = (this.visualize_type == VisualizeType.Synchro ? true : false);
      }
      else
      {
        flag = (this.visualize_type == VisualizeType.Synchro ? false : true);
      }
    }

    // Change own object's children if specified object is not set (own object stays active to keep listening).
    if (target_object)
    {
      target_object.SetActive(flag);
    }
    else
    {
      foreach (Transform child in transform) { child.gameObject.SetActive(flag); }
    }
  }
}
