/*
 * Subclasses SOLRILIOController without adding members, so any inherited actions are reachable
 * under this controller's name.
 */
namespace SOLRILIO.WEBAPI.HostService
{
    public class SOLRILIOHostController : SOLRILIO.WEBAPI.Controllers.SOLRILIOController
    {
        #region Public Constructor

        public SOLRILIOHostController()
        {
        }

        #endregion
    }
}
