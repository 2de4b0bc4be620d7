/*
 * Why a batch was paused: by the user, connection loss or insufficient storage.
 */
namespace Domain.Enums;

public enum BatchPauseSource
{
    UserInitiated, ConnectionLost, InsufficientStorage
}
