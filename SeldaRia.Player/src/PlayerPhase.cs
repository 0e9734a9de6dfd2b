/*
 * Enumerates four player load phases: Idle, Resolving, Ready and Failed.
 */
namespace SeldaRia.Player;
internal enum PlayerPhase { Idle, Resolving, Ready, Failed }
