using System.Collections.Generic;
using UnityEngine;

public class MuscleDrawManager : MonoBehaviour
{
    [SerializeField]
    private List<string> MuscleArea = new List<string>();

    [SerializeField]
    private string muscle_area_config_path = "hoge.xml";
    // Start is called before the first frame update
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {        


    }
}
