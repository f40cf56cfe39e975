/*
 * Declares the five rally arguments as a plain enum, valued 0 to 4 in order.
 */
namespace ImmaculateCovenant.Rally
{
    internal enum RallyArgument { Kin, Training, Protection, Cure, Elatt }
}
