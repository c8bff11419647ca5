namespace MSViewerDLL
{
    // 筋の描画モード: MSServer.SwitchMuscleDraw が SKELETON -> TENSION -> POWER と切り替える
    public enum DS
    {
        /// <summary>
        /// MSServer starts in TENSION, so the first switch goes to POWER.
        /// </summary>
        SKELETON,
        TENSION,
        POWER,
    }
}
