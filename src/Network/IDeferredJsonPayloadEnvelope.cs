/*
 * Contract for envelopes whose JSON payload is turned into objects later, using a supplied
 * serializer.
 */
using Newtonsoft.Json;
namespace FFSPeak.Network
{
    public interface IDeferredJsonPayloadEnvelope
    {
        void MaterializeJsonPayload(JsonSerializer serializer);
    }
}
