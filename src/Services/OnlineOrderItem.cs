namespace TouchPOS.Services
{
    public record OnlineOrderItem(string Name, int Quantity, decimal UnitPrice, List<string> Options, decimal LineTotal, string Notes, string Category = "")
    {
        // Options may arrive as "Variant::Label"; only the label after :: is shown.
        public string OptionsText => string.Join(", ", Options.Select(o =>
            o.Contains("::") ? o[(o.IndexOf("::") + 2)..] : o));
    }
}
