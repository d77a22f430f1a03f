namespace VBXSE
{
    /// <summary>
    /// Shows frameCount images of a sprite in turn, from firstImageName on, frameLength ms each.
    /// </summary>
    public class Animation
    {
        public string name;
        public string firstImageName;
        public int frameCount;
        public float frameLength;

        public Animation(string name, string firstImageName, int frameCount, float frameLength)
        {
            this.name = name;
            this.firstImageName = firstImageName;
            this.frameCount = frameCount;
            this.frameLength = frameLength;
        }
    }
}
