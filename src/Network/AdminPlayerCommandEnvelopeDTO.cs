/*
 * Admin player command wrapper: a subcommand name plus its payload, kept as raw JSON.
 */
using Newtonsoft.Json.Linq;
using System;

namespace FFSPeak.Network
{
    [Serializable]
    public class AdminPlayerCommandEnvelopeDTO
    {
        public string Subcommand;
        public JToken Data;
    }
}
