// Stand-in for Unity's legacy UnityEngine.UI.InputField: only looked for, never built here.
namespace UnityEngine.UI;

public class InputField : Selectable { }
