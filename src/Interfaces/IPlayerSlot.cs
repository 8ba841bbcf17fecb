/*
 * Reports a player slot's state and whether it is occupied.
 */
using MagickaServerUtil.Data;

namespace MagickaServer.Client.Interfaces
{
    public interface IPlayerSlot
    {
        SlotState State { get; }
        bool IsOccupied { get; }
    }
}
