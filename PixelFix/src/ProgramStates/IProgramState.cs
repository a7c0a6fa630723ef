namespace PixelFix.ProgramStates
{
    /// <summary>
    /// One state of the program. A non-null state returned from Callback or a button replaces
    /// this one.
    /// </summary>
    interface IProgramState
    {
        void Enter(IStateContext ctx);
        void Exit(IStateContext ctx);
        IProgramState Callback(IStateContext ctx);
        IProgramState SkipButtonPressed(IStateContext ctx);
        IProgramState FixButtonPressed(IStateContext ctx);
    }
}
