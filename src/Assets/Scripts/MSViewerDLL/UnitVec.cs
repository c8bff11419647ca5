using UnityEngine;

namespace MSViewerDLL
{
	internal class UnitVec
	{
		// 使用できる単位ベクトル
		public Vector3 u0;
		public Vector3 u1;

		// 直線の方向ベクトルから、直線と垂直な単位ベクトルを返す
		public static UnitVec CalcUnitVec(Vector3 p0, Vector3 p1)
		{
			// 直線の方向ベクトル
			Vector3 v_dir = p1 - p0;

			Vector3 u0;
			Vector3 u1;

			// v_dir.x は 0 以外
			if (v_dir.y == 0.0 && v_dir.z == 0.0)
			{
				// Also taken when p0 equals p1, because a zero direction passes this test.
				u0 = Vector3.up;
				u1 = Vector3.forward;
			}
			// v_dir.y or v_dir.z は 0 以外
			else
			{
				// v_dirと垂直なベクトル
				u0 = new Vector3(0, v_dir.z, (-1) * v_dir.y);
				// u1 is u0 cross v_dir, so u0, u1 and the direction are mutually perpendicular.
				u1 = new Vector3(v_dir.y * v_dir.y + v_dir.z * v_dir.z, (-1) * v_dir.x * v_dir.y, (-1) * v_dir.x * v_dir.z);
				u0 = u0.normalized;
				u1 = u1.normalized;
			}

			// インスタンスに代入してから return する
			UnitVec ans = new UnitVec() { u0 = u0, u1 = u1 };
			return ans;
		}
	}
}
