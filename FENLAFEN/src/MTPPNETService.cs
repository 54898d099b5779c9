/*
 * Network service whose connect and disconnect do nothing and whose sendData always returns false,
 * so its other behaviour is the MTPPBaseService default.
 */
using FENLAFEN;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using TelsaLio;

namespace FENLAFEN
{
    public class MTPPNETService : MTPPBaseService
    {
        #region ServiceDelegate Methods
        public MTPPNETService()
            : base()
        {

        }

        ~MTPPNETService()
        {
        }
        #endregion

        #region BLE service methods

        public override void connect()
        {
        }

        public override void disconnect()
        {
        }

        public override bool sendData(byte[] data)
        {
            return false;
        }

        #endregion
    }
}
