namespace lorveTra;

// A shape the user saved to the palette: its name and its nodes as the text FileIO.SaveNodes
// writes and FileIO.LoadNodes reads.
public sealed record UserShape(string Name, string Nodes);
