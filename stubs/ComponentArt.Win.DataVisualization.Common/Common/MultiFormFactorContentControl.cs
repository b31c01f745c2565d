/*
 * Stands in for ComponentArt's multi form factor content control (a renderer): a content control
 * that shows one of several form factors of its content; the form factor shown is its current one.
 */
using System.Windows.Controls;

namespace ComponentArt.Win.DataVisualization.Common
{
    public class FormFactor : ContentControl
    {
    }

    public class MultiFormFactorContentControl : ContentControl
    {
        public FormFactor CurrentFormFactor { get; set; }
    }
}
