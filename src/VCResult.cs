namespace Siemens.VirtualCommisioning.Utilities
{
    //! result of a call: its value and whether it succeeded; a new VCResult<T>() is a failed one
    public class VCResult<T>
    {
        public VCResult()
        {
        }

        public VCResult(T value, bool succeeded)
        {
            Value = value;
            Succeeded = succeeded;
        }

        public T Value { get; private set; }

        public bool Succeeded { get; private set; }
    }
}
