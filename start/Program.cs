namespace Start
{
    static class Program
    {
        static void Main() { }
    }
}
