/*
 * Gives a job a typed result task and copies each changed typed task into the base job's task so
 * both stay matched.
 */
namespace RENRIVAN.UIBase {
    using System.Threading.Tasks;

    public class Job<T> : Job, IJob<T> {
        protected Task<T> mTypedTask;
        public new Task<T> Task {
            get => mTypedTask;
            set {
                // The base task is only reassigned when SetProperty reports a change.
                if (SetProperty(ref mTypedTask, value, "Task")) {
                    base.Task = value;
                }
            }
        }

        public Job(string title = null, bool cancellable = false) : base(title, cancellable) { }
    }
}
