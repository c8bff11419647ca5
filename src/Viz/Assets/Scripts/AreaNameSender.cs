/*
 * Holds a muscle area name that a UI action sends to the MSServer. Before sending, it copies the
 * same name into every linked sender so that they later send that name too.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class AreaNameSender : MonoBehaviour
{
    [SerializeField]
    private MSViewerDLL.MSServer ms_server;

    [SerializeField]
    private string area_name;

    [SerializeField]
    private List<AreaNameSender> synchro_senders = new List<AreaNameSender>();

    // Start is called before the first frame update
    void Start() { }

    public void SetAreaName(string _an)
    {
      this.area_name = _an;
    }

    // Update is called once per frame
    void Update() { }

    public void SendAreaNameToMSServer()
    {
      // The copy runs before the server call, so the linked senders already hold the new name when
      // the server sees it.
      this.Synchro();
      this.ms_server.OnMuscleAreaSelect(this.area_name);
    }

    private void Synchro()
    {
      foreach(AreaNameSender sender in this.synchro_senders)
      {
        sender.SetAreaName(this.area_name);
      }
    }
}
