// Reads client control messages from standard input, one JSON object a line, and prints each decoded.
using Online.Protocol;

while (Console.ReadLine() is { } line)
{
    Console.WriteLine(ControlProtocol.DecodeClient(line));
}
