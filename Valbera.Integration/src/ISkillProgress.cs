namespace Valbera.Integration
{
    /// <summary>
    /// Lifecycle callbacks a host uses to track a skill's state.
    /// </summary>
    public interface ISkillProgress
    {
        // start this skill
        void Start();

        // stop this skill
        void Stop();

        // mark this skill as completed
        void SetComplete();
    }
}
