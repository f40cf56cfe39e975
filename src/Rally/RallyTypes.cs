namespace ImmaculateCovenant.Rally
{
    internal enum RallyKind
    {
        /// <summary>
        /// Only Willing with the Sword build gets the runed look on a walk.
        /// </summary>
        Willing,
        Controlled,
        Wild,
        Butcher
    }

    internal enum RallyArgument { Kin, Training, Protection, Cure, Elatt }
}
