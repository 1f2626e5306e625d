// The project's layer over the ERP's DI API: the DI API's company, taking and giving the project's DI types.
namespace CylaLia.BaseLayer.DI
{
    public class Company : SAPbobsCOM.Company
    {
        /// <summary>The business object of the type, as the BaseLayer.DI interface of its DI API class.</summary>
        public dynamic GetBusinessObject(BoObjectTypes Object) => DIObject.Wrap(base.GetBusinessObject(DIObject.ToDI<SAPbobsCOM.BoObjectTypes>(Object)));

        public new CompanyService GetCompanyService() => DIObject.Wrap<CompanyService>(base.GetCompanyService());

        public void EndTransaction(BoWfTransOpt endType) => base.EndTransaction(DIObject.ToDI<SAPbobsCOM.BoWfTransOpt>(endType));

        /// <summary>The DI API company itself.</summary>
        public SAPbobsCOM.Company GetCompany() => this;
    }
}
