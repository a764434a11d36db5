// The project's Properties namespace; the assembly attributes come from the build file.
namespace VODRecorder2.Properties
{
}
