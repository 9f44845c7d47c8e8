/*
 * Holds descriptive data for one wave-in recording device as a plain mutable record, with no
 * validation and no behaviour of its own.
 */
using System.Media;
using System.Windows.Forms;  

namespace Calnodex.Audio
{ 
    /// <summary>
    /// Each property reads and writes one private field exactly as given, so null names or negative
    /// identifiers are stored unchanged.
    /// </summary>
    public class WaveInDeviceCaps
    {
        #region Fields

        private int deviceId;
        private string manufacturer;
        private int productId;
        private int driverVersion;
        private string name;
        private int channels;

        #endregion

        #region Properties

        public int DeviceId
        {
            get { return deviceId; }
            set { deviceId = value; }
        }

        public string Manufacturer
        {
            get { return manufacturer; }
            set { manufacturer = value; }
        }

        public int ProductId
        {
            get { return productId; }
            set { productId = value; }
        }

        public int DriverVersion
        {
            get { return driverVersion; }
            set { driverVersion = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public int Channels
        {
            get { return channels; }
            set { channels = value; }
        }

        #endregion
    }
}
