namespace GScriptStudio.Language;

public sealed class LaserLanguageCompiler
{
    public LaserLanguageCompilationResult Compile(string source, bool optimize = true) => throw new NotImplementedException();

    public LaserLanguagePreviewResult Preview(string source, bool includeCut) => throw new NotImplementedException();
}
