/*
 * A job that does nothing when executed and only reports the channel passed to its constructor.
 */
namespace SyraRex.Jobs
{
    public class EmptyJob : Job
    {
        private string channel = "";
        public EmptyJob(string channel)
        {
            this.channel = channel;
        }

        public override void Execute()
        {
        }

        public override string GetChannel()
        {
            return channel;
        }
    }
}
