#pragma warning disable 1591

namespace Velrania.Gallery {
    
    
    [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1812:AvoidUninstantiatedInternalClasses")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
    public sealed partial class ComparisonTotalsChart : Velrania.Gallery.TotalsChartBase, System.Windows.Markup.IComponentConnector, global::Parts.ICanEvaluate {
        
        internal Velrania.Gallery.NoDataControl NoData;
        
        internal ComponentArt.Win.DataVisualization.Common.MultiFormFactorContentControl MyMFFCC;
        
        internal ComponentArt.Win.DataVisualization.Common.FormFactor Big;
        
        internal ComponentArt.Win.DataVisualization.Charting.XYChart Chart01;
        
        private bool _contentLoaded;
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/Velrania.Gallery;component/charts/comparisontotalschart/comparisontotalschart.xaml" +
                    "", System.UriKind.Relative);
            
            #line 1 "..\..\..\Charts\ComparisonTotalsChart\ComparisonTotalsChart.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }

        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        internal System.Delegate _CreateDelegate(System.Type delegateType, string handler) {
            return System.Delegate.CreateDelegate(delegateType, this, handler);
        }

        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.NoData = ((Velrania.Gallery.NoDataControl)(target));
            return;
            case 2:
            this.MyMFFCC = ((ComponentArt.Win.DataVisualization.Common.MultiFormFactorContentControl)(target));
            
            #line 15 "..\..\..\Charts\ComparisonTotalsChart\ComparisonTotalsChart.xaml"
            this.MyMFFCC.FormFactorChanged += new System.EventHandler(this.MFFCC_FormFactorChanged);
            
            #line default
            #line hidden
            return;
            case 3:
            this.Big = ((ComponentArt.Win.DataVisualization.Common.FormFactor)(target));
            return;
            case 4:
            this.Chart01 = ((ComponentArt.Win.DataVisualization.Charting.XYChart)(target));
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore 1591
