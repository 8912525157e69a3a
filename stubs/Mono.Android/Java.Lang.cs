// Stand-in for the Java base types that the app names (Mono.Android's Java.Lang).
namespace Java.Lang;

public class Object { }

public class Exception(string? message = null) : System.Exception(message) { }
