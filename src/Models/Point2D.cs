/*
 * Mutable pair of double coordinates, copied by value as a struct.
 */
namespace TorriBex.Models;

public struct Point2D
{
    public double X { get; set; }
    public double Y { get; set; }
    public Point2D(double x, double y) 
    { 
        X = x; 
        Y = y; 
    }
}
