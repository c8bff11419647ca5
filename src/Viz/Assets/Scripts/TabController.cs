/*
 * Makes a row of buttons act as tabs. Clicking one makes it non-interactable as the selected tab
 * and makes every other tab interactable again.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class TabController : MonoBehaviour
{
    [SerializeField]
    private List<Button> tab_buttons = new List<Button>();

    public string selected_tab_name { get; private set; }

    // Start is called before the first frame update
    void Start()
    {
        foreach (Button b in this.tab_buttons)
        {
            // Copying the name into a local gives each listener its own button's name.
            string name = b.name;
            b.onClick.AddListener(() =>
            {
                this.OnClick(name);
            });
        }
    }

    // Update is called once per frame
    void Update() { }

    public void OnClick(string tab_name)
    {
        Debug.Log("pushed tab name:" + tab_name);
        foreach (Button b in this.tab_buttons)
        {
            // Buttons are matched by object name, so two tabs with the same name are both
            // disabled.
            if (b.transform.name == tab_name)
            {
                Debug.Log("Same object is found");
                b.interactable = false;
            }
            else
            {
                b.interactable = true;
            }
        }
    }
}
