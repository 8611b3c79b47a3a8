/*
 * Declares a class with no members.
 */
using System.Windows;
using System.Xml.Serialization;
using System.Windows.Media.Media3D;
using System.Windows.Resources;

namespace Axon
{
    class UnusedCode
    {
    }
}
