/*
 * Stores a bone name given through SetBoneName; other code may read bone_name, but only this class
 * can set it.
 */
using UnityEngine;

namespace MSViewerDLL
{
    // 骨のメッシュに付けて、クリックされた骨の名前を MSBody に渡す
    public class BoneClicker : MonoBehaviour
    {
        public string bone_name { get; private set; }

        public void SetBoneName(string _bone_name)
        {
            bone_name = _bone_name;
        }
    }
}
