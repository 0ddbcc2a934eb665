namespace SSWorkBench.Tests
{
    // The class that the tests and the README's example drive through CInvoke.
    public class Sample
    {
        public Sample() {}
        public Sample(int value) { Value = value; }

        public int Value { get; set; }
        public string Text { get; set; }

        public int Add(int a, int b) { return a + b; }
        public int Sum(int[] values) { int s = 0; foreach (int v in values) s += v; return s; }
        public int Merge(Sample other) { return Value + other.Value; }
        public string Greet(bool loud) { return loud ? "HELLO" : "hello"; }
        public string Greet(string name) { return "hello " + name; }
        public bool IsNull(string s) { return s == null; }
    } // class Sample
} // namespace SSWorkBench.Tests
