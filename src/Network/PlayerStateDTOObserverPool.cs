/*
 * Bounded, lock-protected pool of PlayerStateDTO objects for received player states. Rent pops a
 * recycled DTO or allocates one outside the lock. Return resets the DTO and keeps it only while
 * fewer than 512 are stored, so with 512 already pooled it is left to the garbage collector.
 */
using System.Collections.Generic;

namespace FFSPeak.Network
{
    internal static class PlayerStateDTOObserverPool
    {
        private const int MaxPoolSize = 512;
        private static readonly object Sync = new object();
        private static readonly Stack<PlayerStateDTO> Pool = new();

        public static PlayerStateDTO Rent()
        {
            PlayerStateDTO dto = null;
            lock (Sync)
            {
                if (Pool.Count > 0)
                {
                    dto = Pool.Pop();
                }
            }

            return dto ?? new PlayerStateDTO();
        }

        public static void Return(PlayerStateDTO dto)
        {
            if (dto == null)
            {
                return;
            }

            Reset(dto);

            lock (Sync)
            {
                if (Pool.Count < MaxPoolSize)
                {
                    Pool.Push(dto);
                }
            }
        }

        /// <summary>
        /// Keeps the LavaHeights dictionary and CharacterSync object for reuse. Bodyparts,
        /// statuses, infiniteStam and petrify are left as they are; CopyFrom overwrites all of them
        /// when the rented DTO is refilled.
        /// </summary>
        private static void Reset(PlayerStateDTO dto)
        {
            dto.PlayerName = null;
            dto.LevelName = null;
            dto.Timestamp = 0f;
            dto.MaxHeight = 0f;
            dto.Position = default;
            dto.Rotation = default;
            dto.Velocity = default;
            dto.LastCheckpoint = 0;
            dto.IsFinished = false;
            dto.LavaHeights.Clear();
            // Recreated if nulled so the field resets below have a target.
            if (dto.CharacterSyncData == null)
            {
                dto.CharacterSyncData = new CharacterSync();
            }

            var s = dto.CharacterSyncData;
            s.averageVelocity = default;
            s.climbPos = default;
            s.extraStammina = 0f;
            s.hipLocation = default;
            s.isChargingThrow = 0f;
            s.isClimbing = false;
            s.isGrounded = false;
            s.lookValues = default;
            s.movementInput = default;
            s.ropeClimbing = false;
            s.ropePercent = 0f;
            s.sinceGrounded = 0f;
            s.spectateZoom = 0f;
            s.sprintIsPressed = false;
            s.stammina = 0f;
            s.isSkeleton = false;
            s.isInvincible = false;
            s.maxStammina = 0f;
            s.statusSum = 0f;
            s.isDead = false;
        }
    }
}
