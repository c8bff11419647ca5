using Mathd;

public class FKChain : UnityEngine.MonoBehaviour {
    /// <summary>
    /// Value type: a Link copied out of a collection is edited apart from the stored one.
    /// </summary>
    public struct Link {
        public string name;
        public int    id;
        public Vector3d relPos;
        public Quaterniond relAtt;
    }

	// Use this for initialization
	void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {
		
	}
}
