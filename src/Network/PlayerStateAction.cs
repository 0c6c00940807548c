/*
 * Queued work item that passes one pooled PlayerStateDTO to a handler, then returns the DTO to
 * PlayerStateDTOObserverPool and itself to PlayerStateActionPool; Reset and Dispose clear it for
 * reuse.
 */
using System;
using BepInEx.Logging;

namespace FFSPeak.Network
{
    internal class PlayerStateAction : IExecutable, IDisposable
    {
        public PlayerStateDTO? State { get; set; }
        public double EnqueuedAt { get; set; }
        public Action<PlayerStateDTO>? Handler { get; set; }

        public void Execute()
        {
            if (Handler == null || State == null)
            {
                return;
            }

            try
            {
                Handler(State);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Failed to invoke player state handler: {ex.Message}");
            }

            // Recycled even after a handler exception, so the handler must not keep the DTO.
            PlayerStateDTOObserverPool.Return(State);
            PlayerStateActionPool.Return(this);
        }

        public void Reset()
        {
            State = null;
            Handler = null;
            EnqueuedAt = 0;
        }

        public void Dispose()
        {
            Reset();
        }
    }
}
