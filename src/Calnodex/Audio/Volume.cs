/*
 * Holds a pair of channel gains as a mutable value type with value equality: the == and !=
 * operators both route through Equals, which compares Left and Right exactly.
 */
namespace Calnodex.Audio
{
    /// <summary>
    /// Represents a left and right volume values for sound playback
    /// 0.0f is silence, 1.0f is full scale
    /// </summary>
    public struct Volume
    {
        private float left;
        private float right;

        /// <summary>
        /// Create a new Volume instance with the specified left and right volumes
        /// </summary>
        /// <param name="leftVolume">Left channel volume</param>
        /// <param name="rightVolume">Right channel volume</param>
        public Volume(float leftVolume, float rightVolume)
        {
            this.left = leftVolume;
            this.right = rightVolume;
        }

        /// <summary>
        /// Create a new Volume instance with the specified volume for left and right channel
        /// </summary>
        /// <param name="volume">Volume for both left and right channel</param>
        public Volume(float volume)
        {
            this.left = volume;
            this.right = volume;
        }

        /// <summary>
        /// Left channel volume
        /// </summary>
        public float Left
        {
            get { return left; }
            // There is no range check, so values outside 0.0 to 1.0 are stored as given.
            set { left = value; }
        }

        /// <summary>
        /// Right channel volume
        /// </summary>
        public float Right
        {
            get { return right; }
            set { right = value; }
        }


        public static bool operator ==(Volume volume1, Volume volume2)
        {
            return volume1.Equals(volume2);
        }

        public static bool operator !=(Volume volume1, Volume volume2)
        {
            return !volume1.Equals(volume2);
        }

        public override bool Equals(System.Object obj)
        {

            // obj = null
            if (obj == null)
            {
                return false;
            }

            // obj != another type of object
            if (this.GetType() != obj.GetType())
            {
                return false;
            }

            // The type check above guarantees that obj is a boxed Volume, so this unboxing cast
            // cannot fail.
            Volume target = (Volume)obj;

            // Floats are compared exactly: 0.5f and 0.50001f are unequal, and NaN in either
            // channel makes a volume unequal even to itself.
            return
                (this.Left == target.Left) &&
                (this.Right == target.Right);

        }
        /// <summary>
        /// Every volume hashes to the same constant, so values that are equal under Equals always
        /// share a hash code.
        /// </summary>
        public override int GetHashCode()
        {
            return 0;
        }
    }
}
