/*
 * Lists the three kinds of search: by camera, by plate or by person.
 */
namespace MileVik.Viewer.ViewModels;

public enum SearchMode
{
    Camera,
    Plate,
    Person,
}
