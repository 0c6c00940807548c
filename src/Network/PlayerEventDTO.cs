/*
 * Carries a named player event whose JSON body can be supplied later: a stored payload object
 * becomes the Data JObject only when MaterializeJsonPayload runs.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FFSPeak.Network;

[Serializable]
public class PlayerEventDTO : BaseDTO, IDeferredJsonPayloadEnvelope
{
    public string EventType;
    public JObject Data;

    [JsonIgnore]
    private object deferredPayload;
    
    public void SetDeferredPayload(object payload)
    {
        deferredPayload = payload;
    }

    public void MaterializeJsonPayload(JsonSerializer serializer)
    {
        // Existing Data wins, and a second call does nothing because the payload is cleared.
        if (Data != null || deferredPayload == null)
            return;
        
        Data = JObject.FromObject(deferredPayload, serializer);
        deferredPayload = null;
    }
}
