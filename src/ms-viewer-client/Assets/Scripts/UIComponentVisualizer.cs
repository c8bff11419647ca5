/*
 * Ties a list of objects to this component's enabled state. With Synchro they are switched on in
 * OnEnable and off in OnDisable; Reverse does the opposite. Each callback sets the whole list.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UIComponentVisualizer : MonoBehaviour
{

  private enum VisualizeType
  {
    Synchro, // if target is visible, will also be
    Reverse, // if target is not visible, will be
  }

  [SerializeField]
  private VisualizeType type = VisualizeType.Reverse;

  [SerializeField]
  private List<GameObject> components = new List<GameObject>();

  void OnEnable()
  {
    bool flag = false;
    if (this.type == VisualizeType.Synchro)
    {
      flag = true;
    }

    foreach (GameObject component in this.components)
    {
      component.SetActive(flag);
    }
  }

  void OnDisable()
  {
    bool flag = true;
    if (this.type == VisualizeType.Synchro)
    {
      flag = false;
    }
    foreach (GameObject component in this.components)
    {
      component.SetActive(flag);
    }
  }

}
