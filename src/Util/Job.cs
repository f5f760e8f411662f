/*
 * Immutable pair of a job id and name, built by query_jobs from each reply entry.
 */
namespace Selnenia.Device.Util {
    public struct Job {

        private uint id_;
        private string name_;

        public Job(uint id, string name) {

            id_ = id;
            name_ = name;
        }

        public uint id {

            get {
                return id_;
            }
        }

        public string name {

            get {
                return name_;
            }
        }
    }
}
