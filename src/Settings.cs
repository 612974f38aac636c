namespace SpangledSaver
{
    internal class Settings
    {
        public float DensityScale = 1;    // > 1 spaces stars wider and draws them smaller
        public float SceneSeconds = 30;   // length of each of the three scenes
        public bool Hdr = false;          // post pass: false = SDR tone map, true = HDR10 PQ
        public float PeakNits = 1000;     // HDR10 display peak
    }
}
