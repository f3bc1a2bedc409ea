-- Rows that a job cannot work without: the en-GB security questions of get_questions_list
-- and of the answer backup, and the one global configuration row.
USE quatefen;
INSERT INTO security_questions (question, language, inuse) VALUES
  ('What was the name of your first school?', 'en-GB', 1),
  ('In which town was your mother born?', 'en-GB', 1),
  ('What was the make of your first car?', 'en-GB', 1);
INSERT INTO quatefen_configurations (signed_body_html, signed_body_text, invitation_text_template) VALUES (NULL, NULL, NULL);
