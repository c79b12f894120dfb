using Microsoft.Extensions.DependencyInjection;
using OBSAVIK.Contracts.Excels;
using Volo.Abp.Content;

namespace OBSAVIK;

public class ExcelServiceTests
{
    public class OrderImportDto : IExcelImportDto
    {
        public string SheetName => "Orders";
        public List<string> RequiredColumns => ["Number", "Customer"];
        public object Example => new[] { new { Number = 1, Customer = "Ada" } };
    }

    public class LineImportDto : IExcelImportDto
    {
        public string SheetName => "Lines";
        public List<string> RequiredColumns => ["Product", "Quantity"];
        public object Example => new[] { new { Product = "Pen", Quantity = 2 } };
    }

    [Fact]
    public async Task Template_of_two_dtos_passes_its_own_validation()
    {
        using var application = await TestApplication.CreateAsync();
        var excelService = application.ServiceProvider.GetRequiredService<IExcelService>();
        IExcelImportDto[] dtos = [new OrderImportDto(), new LineImportDto()];

        var template = await excelService.GetImportTemplateAsync(dtos);
        Assert.Equal("Order_ImportTemplate.xlsx", template.FileName);

        var validated = await excelService.ValidateExcelAsync(template, dtos);
        Assert.Equal(["Orders", "Lines"], MiniExcelLibs.MiniExcel.GetSheetNames(validated));
    }
}
