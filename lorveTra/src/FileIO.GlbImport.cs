namespace lorveTra;

public static partial class FileIO
{
}
