// Stand-in for Media Center's lineup (Microsoft.MediaCenter.TV.Epg.Lineup) over the guide file's
// available channel slots.
using System.Collections.Generic;
using System.Data;
using StandIns;

namespace Microsoft.MediaCenter.TV.Epg
{
    public class Lineup
    {
        const string AvailableServices = "select servicelineups.displayednumber, services.id, services.callsign from lineups, servicelineups, services where lineups.identifier = servicelineups.lineup and services.identifier = servicelineups.service and servicelineups.isavailable = 1 order by lineups.displayorder";

        /// <summary>
        /// Channel number to service id.
        /// </summary>
        public IDictionary<string, string> GetServiceIds()
        {
            Dictionary<string, string> serviceIds = new Dictionary<string, string>();
            foreach (DataRow row in GuideFile.Query(AvailableServices).Rows)
            {
                serviceIds[row[0].ToString()] = row[1].ToString();
            }
            return serviceIds;
        }

        /// <summary>
        /// Service id to call sign.
        /// </summary>
        public IDictionary<string, string> GetCallSigns()
        {
            Dictionary<string, string> callSigns = new Dictionary<string, string>();
            foreach (DataRow row in GuideFile.Query(AvailableServices).Rows)
            {
                callSigns[row[1].ToString()] = row[2].ToString();
            }
            return callSigns;
        }
    }
}
