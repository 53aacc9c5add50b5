// ReSharper disable UnusedParameter.Local, UnusedMember.Global

namespace JalveLia.Translation {
    public class Typeface {
        // ReSharper disable once UnusedParameter.Local
        public Typeface(string s) { }
    }
}
