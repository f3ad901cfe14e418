/*
 * Contract for a project with one parameterless Start entry point.
 */
namespace solvetra
{
    public interface IProject
    {
        void Start();
    }
}
