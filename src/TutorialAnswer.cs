/*
 * A three-state answer: not asked, accepted or declined, with fixed integer values.
 */
namespace DifferentStrokes;

public enum TutorialAnswer
{
    NotAsked = 0,
    Accepted = 1,
    Declined = 2,
}
