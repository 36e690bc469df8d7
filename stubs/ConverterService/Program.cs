// Stand-in for the remote eSlog conversion service, which is not part of this project.
// It does no real conversion: it loads the uploaded XML and sends the document back as an
// attachment named "pretvorjen_" + the uploaded name, with a comment added when asked.
using System.Xml;
using System.Xml.Linq;

var app = WebApplication.Create(args);

app.MapPost("/api/Data/ESlogConvert", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var file = form.Files["formFile"];
    XDocument document;
    try
    {
        using var stream = file.OpenReadStream();
        document = XDocument.Load(stream);
    }
    catch (XmlException ex)
    {
        return Results.Text(ex.Message, statusCode: StatusCodes.Status400BadRequest);
    }

    if (bool.TryParse(form["addComments"], out var addComments) && addComments)
        document.Root.AddFirst(new XComment($"Pretvorjeno iz {file.FileName}, odjemalec v{form["version"]}"));

    var result = new MemoryStream();
    document.Save(result);
    return Results.File(result.ToArray(), "application/xml", "pretvorjen_" + file.FileName);
});

app.Run();
