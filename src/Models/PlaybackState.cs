/*
 * Playback states: idle, speaking, or paused.
 */
namespace DorreTix.Models
{
    public enum PlaybackState
    {
        Idle = 0,
        Speaking = 1,
        Paused = 2
    }
}
