/*
 * A generic event envelope: an event type string plus a JSON object. A payload can be stored first
 * and turned into Data later, using the serializer the caller supplies. If Data is already set,
 * the stored payload is ignored.
 */
using Newtonsoft.Json;

namespace FFSPeak.Network
{
    [System.Serializable]
    public class GameEventDTO : BaseDTO, IDeferredJsonPayloadEnvelope
    {
        public string EventType = "";
        public Newtonsoft.Json.Linq.JObject Data;

        [JsonIgnore]
        private object deferredPayload;

        public void SetDeferredPayload(object payload)
        {
            this.deferredPayload = payload;
        }

        public void MaterializeJsonPayload(Newtonsoft.Json.JsonSerializer serializer)
        {
            // After conversion the stored payload is cleared, so a second call does nothing.
            if (Data != null || deferredPayload == null)
            {
                return;
            }

            Data = Newtonsoft.Json.Linq.JObject.FromObject(deferredPayload, serializer);
            this.deferredPayload = null;
        }
    }
}
