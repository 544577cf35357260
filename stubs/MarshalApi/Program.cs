// Stand-in for the outside question content API that Services/MarshalAPI.cs calls: it serves the
// questions of questions.json and keeps the answer counts that the game server sends back.
using System.Collections.Concurrent;
using System.Text.Json;

var app = WebApplication.Create(args);
var questions = JsonSerializer.Deserialize<List<Question>>(
        File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "questions.json")),
        new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
    .ToDictionary(q => q.Identifier);
var ids = questions.Keys.ToList();
var totals = new ConcurrentDictionary<int, (int Correct, int Incorrect)>();

app.MapGet("/random-id", () => Results.Ok(new { identifier = ids[Random.Shared.Next(ids.Count)] }));

app.MapGet("/{id:int}/question", (int id) => questions.TryGetValue(id, out var q)
    ? Results.Ok(new { questionText = q.QuestionText }) : Results.NotFound());

app.MapGet("/{id:int}/answers", (int id) => questions.TryGetValue(id, out var q)
    ? Results.Ok(new { answerTexts = q.AnswerTexts }) : Results.NotFound());

app.MapGet("/{id:int}/correct-answer", (int id) => questions.TryGetValue(id, out var q)
    ? Results.Ok(new { correctAnswerText = q.CorrectAnswerText }) : Results.NotFound());

app.MapGet("/{id:int}/stats/{correct:int}/{incorrect:int}", (int id, int correct, int incorrect) =>
{
    if (!questions.ContainsKey(id)) return Results.NotFound();
    var total = totals.AddOrUpdate(id, (correct, incorrect), (_, t) => (t.Correct + correct, t.Incorrect + incorrect));
    app.Logger.LogInformation("Question {Id}: +{Correct} correct, +{Incorrect} incorrect; totals {TotalCorrect} correct, {TotalIncorrect} incorrect",
        id, correct, incorrect, total.Correct, total.Incorrect);
    return Results.Ok(new { identifier = id });
});

app.Run();

record Question(int Identifier, string QuestionText, List<string> AnswerTexts, string CorrectAnswerText);
