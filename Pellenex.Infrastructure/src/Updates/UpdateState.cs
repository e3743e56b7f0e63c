/*
 * Seven states with fixed numbers, from Idle (0) to Failed (6).
 */
namespace Pellenex.Infrastructure.Updates;

public enum UpdateState
{
    Idle = 0,
    Checking = 1,
    Available = 2,
    Downloading = 3,
    Ready = 4,
    Installing = 5,
    Failed = 6,
}
