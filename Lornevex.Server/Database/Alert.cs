/*
 * Converts a business-layer alert into the serialization model by copying its recipient and
 * trigger levels; the trigger level sequence is assigned by reference, not copied.
 */
using System.Collections.Generic;
using Lornevex.Server.Serialization.Interface;

namespace Lornevex.Server.Database
{
    public class Alert : IAlert
    {
        public string Recipient { get; set; } = null!;
		
        public IEnumerable<string> TriggerLevels { get; set; } = null!;

        public static IAlert MapFrom(Calbenex.Interfaces.BusinessLayer.Entities.IAlert alert)
        {
            return new Alert
            {
                Recipient = alert.Recipient,
                TriggerLevels = alert.TriggerLevels
            };
        }
    }
}
