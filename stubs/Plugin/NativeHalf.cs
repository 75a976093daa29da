// Stand-in for the native half of the simulator plug-in (C++/CLI inside the simulator), which
// cannot be had here: Module1's dialog function pointers and the Wrapper struct that the host
// hands to the Launcher. Compiled into OrbiterNavigatorClient; nothing calls through the pointers.
public static unsafe class Module1
{
	public static void* da;
	public static void* db;
}

public struct Wrapper
{
	public int reserved;
}
