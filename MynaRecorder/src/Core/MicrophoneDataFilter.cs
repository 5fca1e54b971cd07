/*
 * Base for the singly linked filter chain: each node handles a buffer and then calls Next, while
 * Finalise, Last and FindFilter walk the links recursively from this node.
 */
namespace MynaRecorder.Core
{
    internal abstract class MicrophoneDataFilter : IFilter
    {
        protected abstract FilterType FType();


        protected IFilter _next;

        public FilterType Type => FType();

        public IFilter Next => _next;

        public abstract void DataAvailable(byte[] buffer, int numbytes, IRecordingController rc);

        public virtual void Finalise()
        {
            Next?.Finalise();
        }

        public IFilter Last()
        {
            if (Next != null) return Next.Last();
            return this;
        }

        public IFilter FindFilter(FilterType t)
        {
            if (t == Type) return this;
            return Next?.FindFilter(t);
        }

        /// <summary>
        /// Returns the added filter so calls can be strung as a.Chain(b).Chain(c); it replaces any
        /// existing Next, and a null argument changes nothing and returns this.
        /// </summary>
        public IFilter Chain(IFilter f)
        {
            if (f == null) return this;
            _next = f;
            return f;
        }
    }
}
