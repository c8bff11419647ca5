/*
 * Shows and hides one UI object from keys or buttons. The close key works only while the object is
 * visible and the open key only while it is hidden, and KeyCode.None turns a key off. Because of
 * the else-if, a single key used for both toggles the object once per press. Start wires the
 * listed buttons to the two public methods, which do nothing when the object is already in the
 * wanted state.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UIController : MonoBehaviour
{
    public KeyCode open_key, close_key;

    [SerializeField]
    public List<Button> open_buttons = new List<Button>();
    public List<Button> close_buttons = new List<Button>();

    public GameObject UIObject;

    // Start is called before the first frame update
    void Start()
    {
        foreach (Button b in this.open_buttons)
        {
            b.onClick.AddListener(() => { this.PushButton_open(); });
        }

        foreach (Button b in this.close_buttons)
        {
            b.onClick.AddListener(() => { this.PushButton_close(); });
        }
    }

    // Update is called once per frame
    void Update()
    {
        if (this.UIObject.activeSelf && this.close_key != KeyCode.None && Input.GetKeyDown(this.close_key))
        {
            this.UIObject.SetActive(false);
        }
        else if (!this.UIObject.activeSelf && this.open_key != KeyCode.None && Input.GetKeyDown(this.open_key))
        {
            this.UIObject.SetActive(true);
        }
    }

    public void PushButton_open()
    {
        if (!this.UIObject.activeSelf)
        {
            this.UIObject.SetActive(true);
        }
    }

    public void PushButton_close()
    {
        if (this.UIObject.activeSelf)
        {
            this.UIObject.SetActive(false);
        }
    }
}
