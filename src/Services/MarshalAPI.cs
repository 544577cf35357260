/*
 * Fetches quiz content over HTTP with one call per piece: a random question id, then that id's
 * question text, answer options and correct answer, plus a call that reports answer counts. Each
 * request goes through GetFromAPIAsync, which appends the endpoint to the base URL and sends the
 * x-api-key header added once in the constructor. A non-success status yields an empty
 * MarshalObject, so callers get 0 or null rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using System.Net.Http.Formatting;

namespace HollywoodQuizServer.Services
{
    public class MarshalAPI{
				
				/// <summary>
				/// Endpoints are appended directly, so the base URL must end with a slash; the
				/// MARSHAL_API_URL environment variable overrides the default.
				/// </summary>
				private string _baseURL = Environment.GetEnvironmentVariable("MARSHAL_API_URL") ?? "https://content-api.example/dev/v2/content/item/";
				private string _token  = "YOUR_API_KEY";
				private HttpClient _client = new HttpClient();

				public MarshalAPI() {
					
					// Adding the API key to the client
					_client.DefaultRequestHeaders.Add("x-api-key", _token);
					
				}
				
				// Gets the URL
				private string GetURL(string endPoint)
				{
					return _baseURL+endPoint;
				}

				// Method to make a call to the marshal API
				private async Task<MarshalObject> GetFromAPIAsync(string endPoint)
                {
						HttpResponseMessage respond = await _client.GetAsync(GetURL(endPoint));
            if (respond.IsSuccessStatusCode)
            {
								MarshalObject data = await respond.Content.ReadAsAsync<MarshalObject>();
								return data;
            }
						return new MarshalObject();
				}

				// Gets the random question identificaton
				public async Task<int> GetQuestionIdentifierAsync()
				{
						MarshalObject data = await GetFromAPIAsync("random-id");
						return data.Identifier;
				}

				// Gets the question
				public async Task<string> GetQuestionAsync(int id)
				{
						// GetQuestionIdentifierAsync returns 0 after a failed call, so no request
						// is sent for that id.
						if (id == 0) return "";
						MarshalObject data = await GetFromAPIAsync($"{id}/question");
						return data.QuestionText;
				
				}

				// Gets the answers
				public async Task<List<string>> GetAnswersAsync(int id)
				{
						if (id == 0) return new List<string>();
						MarshalObject data = await GetFromAPIAsync($"{id}/answers");
						return data.AnswerTexts;
				}

				// Gets the corect answer
				public async Task<string> GetCorrectAnswersAsync(int id)
				{
						if (id == 0) return "";
						MarshalObject data = await GetFromAPIAsync($"{id}/correct-answer");
						return data.CorrectAnswerText;
				}

                //UPDATES MARSHAL API WITH RIGHT AND WRONG ANSWER DATA
                public async Task<bool> UpdateMarshalApi(int marshalId, int correctCount, int incorrectCount)
                {
                    // The counts travel as path segments, e.g. 42/stats/7/3; the response is
                    // discarded and true is returned either way.
                    await GetFromAPIAsync($"{marshalId}/stats/{correctCount}/{incorrectCount}");
                    return true;
                }
    }

		public class MarshalObject{

				// Main ID
				public int Identifier{ get; set; }

				// Question
				public string QuestionText {get; set; }

				// Answers
				public List<string> AnswerTexts {get; set; }

				// Correct answer
				public string CorrectAnswerText {get; set; }


		}

}
